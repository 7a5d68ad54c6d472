/*
 * Contract mapping a server and database to a color and environment name.
 */
namespace ZalriLio.SqlPrompt.TabHistory
{
    public interface ITabHistoryColorer
    {
        string GetColor(string server, string database);
        string GetEnvironmentName(string server, string database);
    }
}
