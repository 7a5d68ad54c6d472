/*
 * Contract for opening a saved document snapshot without a database connection.
 */
namespace ZalriLio.SqlPrompt.TabHistory
{
    public interface IDocumentOpener
    {
        void OpenDocumentDisconnected(DocumentSnapshot document);
    }
}
