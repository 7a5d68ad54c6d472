using System.Xml;

namespace ZalriLio.SqlPrompt.TabHistory
{
    /// <summary>
    /// LoadFromStream must leave the reader past the whole connection element.
    /// UIConnectionInfoUtils loops until EOF and would never finish otherwise.
    /// </summary>
    public interface IUIConnectionInfoStreamReaderWriter
    {
        /// <summary>
        ///     Parses the specified stream into a UIConnectionInfo object.
        /// </summary>
        /// <param name="reader">The XmlTextReader that reads the stream.</param>
        ZalrilioUIConnectionInfo LoadFromStream(XmlReader reader);

        /// <summary>
        ///     Writes the specified connectionInfo into a XmlTextWriter.
        /// </summary>
        /// <param name="connectionInfo">The connection info to be converted to XML.</param>
        /// <param name="writer">The XmlTextWriter that will hold the converted XML string.</param>
        /// <param name="saveName">if set to <c>true</c> the name of the connection is also saved.</param>
        void SaveToStream(ZalrilioUIConnectionInfo connectionInfo, XmlWriter writer, bool saveName);
    }
}
