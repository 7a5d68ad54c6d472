/*
 * Contract for connecting a window to a connection group, returning a flag and a string.
 */
using System.Data;
using ZalriLio.SqlPrompt.TabHistory.Shell;

namespace ZalriLio.SqlPrompt.TabHistory
{
    public interface IWindowConnector
    {
        (bool, string) Connect(IWindowWrapper window, ZalrilioUIConnectionGroupInfo connectionInfo, IDbConnection connection);
    }
}
