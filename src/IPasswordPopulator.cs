/*
 * Contract for filling in the password on a connection info in place.
 */
namespace ZalriLio.SqlPrompt.TabHistory
{
    public interface IPasswordPopulator
    {
        void PopulatePassword(ZalrilioUIConnectionInfo connectionInfo);
    }
}
