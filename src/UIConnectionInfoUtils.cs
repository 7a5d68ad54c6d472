/*
 * Converts connection groups to and from an XML string kept in the tab history database. Reading
 * first uses the supplied reader. It falls back to a local element-by-element parser when that
 * reader throws or when any parsed connection lacks advanced options. Each parsed connection with
 * a user name gets PersistPassword set and, if its password is null, is passed to the password
 * populator. Writing clones each connection, replaces spaces in advanced option keys with
 * underscores, and has the supplied writer emit each connection inside a UIConnectionGroupInfo
 * root that carries the group name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using ZalriLio.SqlPrompt.Core.Logging;
using log4net;
using System.Linq;

namespace ZalriLio.SqlPrompt.TabHistory
{
    public sealed class UIConnectionInfoUtils : IConnectionInfoUtils
    {
        private readonly IUIConnectionInfoStreamReaderWriter _readerWriter;
        private readonly IPasswordPopulator _passwordPopulator;

        public UIConnectionInfoUtils(IUIConnectionInfoStreamReaderWriter readerWriter, IPasswordPopulator passwordPopulator)
        {
            _readerWriter = readerWriter;
            _passwordPopulator = passwordPopulator;
        }

        public ZalrilioUIConnectionGroupInfo FromConnectionString(string connectionString)
        {
            ZalrilioUIConnectionGroupInfo connectionInfo;

            // The fallback call inside the catch has no handler of its own, so an exception from
            // the local parser reaches the caller.
            try
            {
                // Use the built in SqlPrompt reader first, since using the non-built-in one can cause problems if SQL Prompt changes
                connectionInfo = FromConnectionStringInternal(connectionString, useBuiltIn: true);
            }
            catch (Exception)
            {
                // But if it fails, try to use our one, which can work across SQL Prompt versions
                return FromConnectionStringInternal(connectionString, useBuiltIn: false);
            }

            // Sometimes the built in reader can load a connection with no advanced options, even if the XML contains some. If that's the case
            // try to reload using our reader instead
            if (connectionInfo?.Any(info => !info.HasAdvancedOptions()) != true)
                return connectionInfo;

            // A null result makes the condition null, and an empty group makes Any false; both are
            // returned as they are. If any connection has no advanced options, Any is true and the
            // string is parsed again with the local reader, even when the XML has no options to
            // find.
            return FromConnectionStringInternal(connectionString, useBuiltIn: false);
        }

        private ZalrilioUIConnectionGroupInfo FromConnectionStringInternal(string connectionString, bool useBuiltIn)
        {
            // Null or empty input yields a null group without touching any XML.
            if (string.IsNullOrEmpty(connectionString))
            {
                return null;
            }

            // With DTD processing prohibited, input containing a DTD throws instead of being
            // processed.
            using (var stringReader = new StringReader(connectionString))
            using (XmlReader reader = new XmlTextReader(stringReader) { DtdProcessing = DtdProcessing.Prohibit })
            {
                var connectionGroupInfo = new ZalrilioUIConnectionGroupInfo();

                reader.MoveToContent();
                // The group root is optional. Without it the reader stays on the first element,
                // which is parsed as a connection, and the group Name stays unset.
                if (reader.Name == "UIConnectionGroupInfo")
                {
                    // Save the name of the connection info group
                    connectionGroupInfo.Name = reader.GetAttribute("Name");
                    // This moves past the root start tag onto the first connection.
                    reader.Read();                  
                }

                // Each pass consumes one connection element. The inner loop then skips closing
                // tags, including the root's, so EOF is reached after the last connection.
                while (!reader.EOF)
                {
                    var connectionInfo = ParseSingleConnection(reader, useBuiltIn);
                    connectionGroupInfo.Add(connectionInfo);

                    // Consume up until the next start element, if there is one
                    while (reader.MoveToContent() == XmlNodeType.EndElement) reader.Read();

                    // The lookup runs only for a connection with a user name and a null password;
                    // an empty password is left as it is.
                    if (!string.IsNullOrEmpty(connectionInfo.UserName) && connectionInfo.Password == null)
                    {
                        _passwordPopulator.PopulatePassword(connectionInfo);
                    }
                }

                return connectionGroupInfo;
            }
        }

        private ZalrilioUIConnectionInfo ParseSingleConnection(XmlReader reader, bool useBuiltIn)
        {
            var connectionInfo = useBuiltIn ? _readerWriter.LoadFromStream(reader) : LoadFromStream(reader);
            if (!string.IsNullOrEmpty(connectionInfo.UserName))
            {
                // Any connection with a user name is forced to persist its password, whatever the
                // XML said.
                connectionInfo.PersistPassword = true;
            }

            return connectionInfo;
        }

        public string ToConnectionString(ZalrilioUIConnectionGroupInfo connectionGroupInfo)
        {
            // A null group gives a null string, matching how FromConnectionString treats empty
            // input.
            if (connectionGroupInfo == null)
            {
                return null;
            }

            using (var stringWriter = new StringWriter())
            using (var writer = XmlWriter.Create(stringWriter))
            {
                writer.WriteStartElement("UIConnectionGroupInfo");
                writer.WriteAttributeString("Name", connectionGroupInfo.Name);
                foreach (var connectionInfo in connectionGroupInfo)
                    WriteConnectionString(connectionInfo, writer);
                writer.WriteEndElement();
                // Closing the writer flushes buffered output into stringWriter. Without this,
                // ToString could return incomplete XML.
                writer.Close();

                return stringWriter.ToString();
            }
        }

        private void WriteConnectionString(ZalrilioUIConnectionInfo connectionInfo, XmlWriter xmlWriter)
        {
            // Null entries in the group are skipped rather than written.
            if (connectionInfo == null)
            {
                return;
            }

            // A clone is written so the caller's connection keeps its original option keys.
            var connectionInfoWithSanitisedAdvancedOptions = CloneConnectionInfoWithSanitisedOptions(connectionInfo);

            // The flag is true only for AuthenticationType 1 with PersistPassword set. For
            // example, type 0 gives false whatever PersistPassword holds. The flag is passed as
            // SaveToStream's third argument.
            var shouldPersistPassword = connectionInfoWithSanitisedAdvancedOptions.AuthenticationType == 1 &&
                                        connectionInfoWithSanitisedAdvancedOptions.PersistPassword;

            _readerWriter.SaveToStream(connectionInfoWithSanitisedAdvancedOptions, xmlWriter, shouldPersistPassword);
        }

        private static ZalrilioUIConnectionInfo CloneConnectionInfoWithSanitisedOptions(ZalrilioUIConnectionInfo connectionInfo)
        {
            var connection = new ZalrilioUIConnectionInfo
            {
                Id = connectionInfo.Id,
                ApplicationName = connectionInfo.ApplicationName,
                DisplayName = connectionInfo.DisplayName,
                ServerName = connectionInfo.ServerName,
                ServerType = connectionInfo.ServerType,
                AuthenticationType = connectionInfo.AuthenticationType,
                UserName = connectionInfo.UserName,
                Password = connectionInfo.Password,
                PersistPassword = connectionInfo.PersistPassword,
                OtherParams = connectionInfo.OtherParams
            };


            // Each option key has its spaces replaced, so a key such as "Connect Timeout" is
            // stored as "Connect_Timeout".
            foreach (var (originalKey, value) in connectionInfo.AdvancedOptions)
            {
                // Low level option can't have spaces in their names, which causes tab rehydration to fail ultimately
                // so we replace spaces with underscores
                var newKey = originalKey.Replace(' ', '_');
                connection.AddAdvancedOption(newKey, value);
            }

            return connection;
        }

        /// <summary>
        /// This is a forward-only scan: each loop reads until it finds its element, so an element
        /// placed before one searched earlier is missed. If an element is absent, its loop consumes
        /// the rest of the input and every later field stays unset.
        /// </summary>
        private static ZalrilioUIConnectionInfo LoadFromStream(XmlReader reader)
        {
            var connectionInfo = new ZalrilioUIConnectionInfo();

            // Read a copy of the current connection element, so the outer reader moves on to the next one
            var connectionReader = new XmlTextReader(new StringReader(reader.ReadOuterXml()))
            {
                DtdProcessing = DtdProcessing.Prohibit
            };

            // The elements are looked for one after another, in this order

            // ServerType
            while (connectionReader.Read())
            {
                if (connectionReader.NodeType == XmlNodeType.Element && connectionReader.LocalName == "ServerType")
                {
                    // Text that is not a GUID throws FormatException, which in the fallback path
                    // reaches FromConnectionString's caller.
                    connectionInfo.ServerType = new Guid(connectionReader.ReadString());
                    break;
                }
            }

            // ServerName
            while (connectionReader.Read())
            {
                if (connectionReader.NodeType == XmlNodeType.Element && connectionReader.LocalName == "ServerName")
                {
                    connectionInfo.ServerName = connectionReader.ReadString();
                    break;
                }
            }

            // Server Instance Display Name
            while (connectionReader.Read())
            {
                if (connectionReader.NodeType == XmlNodeType.Element && connectionReader.LocalName == "DisplayName")
                {
                    connectionInfo.DisplayName = connectionReader.ReadString();
                    break;
                }
            }

            // Authentication Type
            while (connectionReader.Read())
            {
                if (connectionReader.NodeType == XmlNodeType.Element && connectionReader.LocalName == "AuthenticationType")
                {
                    // The number is parsed with the invariant culture, and non-numeric text
                    // throws.
                    connectionInfo.AuthenticationType =
                        Convert.ToInt32(connectionReader.ReadString(), CultureInfo.InvariantCulture);
                    break;
                }
            }

            // Username
            while (connectionReader.Read())
            {
                if (connectionReader.NodeType == XmlNodeType.Element && connectionReader.LocalName == "UserName")
                {
                    connectionInfo.UserName = connectionReader.ReadString();
                    break;
                }
            }

            // The empty body just advances to the AdvancedOptions start tag, or to the end of the
            // input.
            do
            {
            } while (connectionReader.Read() && (connectionReader.NodeType != XmlNodeType.Element || connectionReader.LocalName != "AdvancedOptions"));

            // When AdvancedOptions was not found the reader is at EOF, where IsEmptyElement is
            // false and Read returns false, so no options are added. An empty AdvancedOptions
            // element is skipped the same way.
            if (!connectionReader.IsEmptyElement)
            {
                while (connectionReader.Read())
                {
                    if (connectionReader.NodeType == XmlNodeType.Element)
                    {
                        // Each element's local name becomes the option key and its text the value.
                        // ReadString moves the reader past that element's text.
                        connectionInfo.AddAdvancedOption(connectionReader.LocalName, connectionReader.ReadString());
                    }
                }
            }

            return connectionInfo;
        }
    }
}
