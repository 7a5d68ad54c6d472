/*
 * Tests turning connection groups into the text saved with a tab and back, and reconnecting a tab
 * to the connection group saved with its newest version. Each "server" is a SQLite file path under
 * the test's temporary folder, so a connection opens only when SQLite can create that file.
 * FakeShell records each connection handed to a window and each password request. _readerWriter
 * writes connection XML, and its Throws flag makes reading fail, so the utils have to parse the
 * text another way.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ZalriLio.SqlPrompt.TabHistory.Tests
{
    public sealed class ConnectionTests : DatabaseTest
    {
        private readonly FakeShell _shell = new FakeShell();
        private readonly FakeReaderWriter _readerWriter = new FakeReaderWriter();
        /// <summary>
        /// Built with a populator that does nothing, so password lookups here are not recorded; the
        /// round-trip test builds its own utils with _shell to observe them.
        /// </summary>
        private readonly UIConnectionInfoUtils _utils;

        public ConnectionTests()
        {
            _utils = new UIConnectionInfoUtils(_readerWriter, new DoNothingPasswordPopulator());
        }

        private static ZalrilioUIConnectionGroupInfo Group(params ZalrilioUIConnectionInfo[] connections)
        {
            var group = new ZalrilioUIConnectionGroupInfo { Name = "Group" };
            group.AddRange(connections);
            return group;
        }

        /// <summary>
        /// The server name is a path inside Folder, because FakeShell opens it as a SQLite data
        /// source. The one advanced option is read back as "Connect_Timeout" in the assertions
        /// below.
        /// </summary>
        private ZalrilioUIConnectionInfo Server(string name, int authenticationType = 0, string userName = null)
        {
            var connectionInfo = new ZalrilioUIConnectionInfo { ServerName = Path.Combine(Folder, name), AuthenticationType = authenticationType, UserName = userName };
            connectionInfo.AddAdvancedOption("Connect Timeout", "15");
            return connectionInfo;
        }

        [Fact]
        public void ConnectionInfoRoundTripsAsText()
        {
            var utils = new UIConnectionInfoUtils(_readerWriter, _shell);

            // Serialises a one-connection group and parses it again; Single also checks that
            // exactly one connection comes back.
            var connectionInfo = utils.FromConnectionString(utils.ToConnectionString(Group(Server("server", 1, "sa")))).Single();

            Assert.Equal(Path.Combine(Folder, "server"), connectionInfo.ServerName);
            Assert.Equal(("Connect_Timeout", "15"), connectionInfo.AdvancedOptions.Single());
            // With authentication type 1 and user "sa", the parsed connection is expected to
            // persist its password, and the shell is asked for that password for the same object
            // that was returned.
            Assert.True(connectionInfo.PersistPassword);
            Assert.Same(connectionInfo, _shell.PasswordsAskedFor.Single());
        }

        [Fact]
        public void FromConnectionStringFallsBackToItsOwnReader()
        {
            var connectionString = _utils.ToConnectionString(Group(Server("a", 1, "sa"), Server("b")));
            // Throws is set only after serialising, so just the reading step fails; the group must
            // still come back with both servers, their authentication, user name and option.
            _readerWriter.Throws = true;

            var group = _utils.FromConnectionString(connectionString);

            // An empty connection string gives null, not an empty group.
            Assert.Null(_utils.FromConnectionString(""));
            Assert.Equal(new[] { "a", "b" }, group.Select(connectionInfo => Path.GetFileName(connectionInfo.ServerName)));
            Assert.Equal((1, "sa"), (group[0].AuthenticationType, group[0].UserName));
            Assert.Equal(("Connect_Timeout", "15"), group[1].AdvancedOptions.Single());
        }

        private (TabConnectionHelper, DocumentStore) NewHelper()
        {
            var store = NewStore();
            // _shell fills two of the helper's constructor arguments, because FakeShell implements
            // several of the shell interfaces.
            return (new TabConnectionHelper(store, _shell, _utils, _shell), store);
        }

        private long DocumentConnectedTo(DocumentStore store, params ZalrilioUIConnectionInfo[] connections)
        {
            // A new document has no connection; one is attached only by saving a version with a
            // connection string, as QueryExecuted does here.
            var documentId = store.CreateDocument("Query.sql", "", false, "SELECT 1");
            store.SaveDocumentVersion(documentId, SaveReason.QueryExecuted, "SELECT 1", _utils.ToConnectionString(Group(connections)));
            return documentId;
        }

        [Fact]
        public void ReconnectsTabToItsSavedConnection()
        {
            var (helper, store) = NewHelper();
            var documentId = DocumentConnectedTo(store, Server("server"));

            // The last argument is the per-tab connection limit: with 1, a single-server group
            // connects, while the two-server group in the next test is skipped.
            var (connected, _) = helper.TryReconnectTab(documentId, _shell, 1);

            Assert.True(connected);
            var (window, group, connection) = _shell.Connected.Single();
            Assert.Same(_shell, window);
            Assert.Equal(Path.Combine(Folder, "server"), group.Single().ServerName);
            // The connection reaches the window already open; the test disposes it so that the
            // SQLite file is closed before the temporary folder is deleted.
            Assert.Equal(System.Data.ConnectionState.Open, connection.State);
            connection.Dispose();
        }

        [Fact]
        public void TryReconnectTabSkipsAndRemembersFailures()
        {
            var (helper, store) = NewHelper();
            var twoServers = DocumentConnectedTo(store, Server("a"), Server("b"));
            // Authentication type 1 with an empty user name is skipped without trying to connect.
            var noUserName = DocumentConnectedTo(store, Server("login", 1, ""));
            // The "missing" subfolder does not exist, so SQLite cannot create the file and opening
            // fails.
            var unreachable = DocumentConnectedTo(store, Server("missing/server"));
            var refused = DocumentConnectedTo(store, Server("refused"));

            Assert.Equal("Skipping connection attempt due to maximum reconnection limit reached", helper.TryReconnectTab(twoServers, _shell, 1).Item2);
            Assert.Equal("Skipping connection attempt due to lack of username", helper.TryReconnectTab(noUserName, _shell, 1).Item2);
            Assert.Equal("Failed to open connection", helper.TryReconnectTab(unreachable, _shell, 1).Item2);
            // From here the window refuses connections; FakeShell still records the call before
            // refusing.
            _shell.ConnectFails = true;
            Assert.False(helper.TryReconnectTab(refused, _shell, 1).Item1);
            // Only the refused tab got as far as the window: the three earlier cases never handed
            // over a connection.
            Assert.Single(_shell.Connected);

            // Tabs that failed once are skipped on later calls, and the window is not called
            // again, since Connected still holds one entry.
            Assert.Equal("Skipping connection attempt due to previous failure", helper.TryReconnectTab(unreachable, _shell, 1).Item2);
            Assert.Equal("Skipping connection attempt due to previous failure", helper.TryReconnectTab(refused, _shell, 1).Item2);
            Assert.Single(_shell.Connected);
            _shell.Connected.Single().connection.Dispose();
        }
    }
}
