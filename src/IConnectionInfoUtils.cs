using ZalriLio.SqlPrompt.TabHistory.Shell;

namespace ZalriLio.SqlPrompt.TabHistory
{
    /// <summary>
    /// Converts between a connection group and its XML string form. In UIConnectionInfoUtils, a
    /// null group and a null or empty string both map to null.
    /// </summary>
    public interface IConnectionInfoUtils
    {
        /// <summary>
        ///     Converts the string into a connection group object.
        /// </summary>
        /// <param name="connectionString">Connection String</param>
        ZalrilioUIConnectionGroupInfo FromConnectionString(string connectionString);
        
        /// <summary>
        ///     Converts the specified connection info into a string suitable for saving in the DB.
        /// </summary>
        /// <param name="connectionInfo">Connection info.</param>
        string ToConnectionString(ZalrilioUIConnectionGroupInfo connectionInfo);
    }
}
