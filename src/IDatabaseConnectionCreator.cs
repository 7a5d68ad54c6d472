using System.Data;

namespace ZalriLio.SqlPrompt.TabHistory
{
    /// <summary>
    /// Creates a new connection from given the connection info
    /// </summary>
    public interface IDatabaseConnectionCreator
    {
        /// <summary>
        /// TabConnectionHelper calls Open on the result and disposes it if that fails.
        /// </summary>
        IDbConnection GetConnectionFrom(ZalrilioUIConnectionInfo info);
    }
}
