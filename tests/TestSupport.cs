/*
 * Shared test support. DatabaseTest gives each test its own temporary folder, history file and
 * random instance id, and disposes every instance manager and store it made before deleting the
 * folder. HeldOnOtherThread holds a resource on a second thread, standing in for another running
 * instance. The fakes stand in for the options, the tab watcher and opener, the connection XML
 * reader and writer, and the shell that opens connections, and they record calls so that tests can
 * assert on them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Mono.Data.Sqlite;
using ZalriLio.SqlPrompt.Metadata.Options;
using ZalriLio.SqlPrompt.TabHistory.Shell;

namespace ZalriLio.SqlPrompt.TabHistory.Tests
{
    /// <summary>
    /// A history database file in a temporary folder, opened as the caller opens it.
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        /// <summary>
        /// xUnit creates a new test class instance for each test, so each test gets its own
        /// GUID-named folder.
        /// </summary>
        protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        protected readonly string InstanceId = Guid.NewGuid().ToString();
        private readonly List<Action> _disposers = new List<Action>();

        protected string DatabasePath => Path.Combine(Folder, "history.db");

        /// <summary>
        /// The instance manager always gets this test's InstanceId, even when instanceId names
        /// another instance; only the store's id changes. Each call registers its own disposers, so
        /// several stores can share the one file.
        /// </summary>
        protected DocumentStore NewStore(string instanceId = null)
        {
            var instanceManager = new InstanceManager(InstanceId);
            var store = new DocumentStore(instanceManager, DatabasePath, instanceId ?? InstanceId);
            // Disposers run in the order they were added, and all of them run before the folder is
            // deleted, so the database file is closed first.
            _disposers.Add(instanceManager.Dispose);
            _disposers.Add(store.Dispose);
            return store;
        }

        /// <summary>
        /// Opens a separate connection for each query and returns the first column of the first
        /// row. SQLite integers come back as long, which is why the tests compare against values
        /// such as 4L.
        /// </summary>
        protected object Sql(string query)
        {
            using (var connection = new SqliteConnection("Data Source=" + DatabasePath))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    return command.ExecuteScalar();
                }
            }
        }

        public void Dispose()
        {
            _disposers.ForEach(dispose => dispose());
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Holds what <paramref name="take"/> gives on another thread until disposed, as another SSMS instance would.
    /// </summary>
    internal sealed class HeldOnOtherThread : IDisposable
    {
        private readonly ManualResetEventSlim _release = new ManualResetEventSlim();
        private readonly Thread _thread;

        /// <summary>
        /// The constructor returns only after take has run on the new thread, so the resource is
        /// already held. Dispose sets _release, which ends the using block there, and Join waits
        /// until the resource has been disposed.
        /// </summary>
        public HeldOnOtherThread(Func<IDisposable> take)
        {
            var taken = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                using (take())
                {
                    taken.Set();
                    _release.Wait();
                }
            });
            _thread.Start();
            taken.Wait();
        }

        public void Dispose()
        {
            _release.Set();
            _thread.Join();
        }
    }

    internal sealed class FakeOptions : ITabMagicOptions
    {
        /// <summary>
        /// Defaulting to int.MaxValue means no limit unless a test sets one.
        /// </summary>
        public int MaximumNumberOfTabsToRestore { get; set; } = int.MaxValue;
        public int MaximumNumberOfConnectionsToRestorePerTab { get; set; } = int.MaxValue;
    }

    internal sealed class FakeTabWatcherAndOpener : ITabWatcher, IDocumentOpener
    {
        /// <summary>
        /// Each open records whether ReopeningTabs was set at that moment.
        /// </summary>
        public readonly List<(DocumentSnapshot document, bool reopeningTabs)> Opened = new List<(DocumentSnapshot, bool)>();
        public readonly ManualResetEventSlim Reconnected = new ManualResetEventSlim();
        public Func<DocumentSnapshot, bool> FailsToOpen = document => false;
        public long[] ReconnectedIds;
        public int ReconnectedLimit;

        public bool ReopeningTabs { get; set; }

        public void OpenDocumentDisconnected(DocumentSnapshot document)
        {
            if (FailsToOpen(document)) throw new InvalidOperationException("Can't open " + document.Name);
            Opened.Add((document, ReopeningTabs));
        }

        /// <summary>
        /// The ids and the limit are stored before the event is set, so a test that wakes on
        /// Reconnected sees them.
        /// </summary>
        public void ReconnectTabs(long[] documentIds, int maximumNumberOfConnectionsToRestorePerTab = int.MaxValue)
        {
            ReconnectedIds = documentIds;
            ReconnectedLimit = maximumNumberOfConnectionsToRestorePerTab;
            Reconnected.Set();
        }

        /// <summary>
        /// Members the tests do not expect to be called throw, so an unexpected call fails the
        /// test; the events ignore their handlers.
        /// </summary>
        public void SaveActiveDocument() => throw new NotSupportedException();
        public void RenameDocument(DocumentSnapshot document, string newName) => throw new NotSupportedException();
        public void CloseDocument(DocumentSnapshot document) => throw new NotSupportedException();
        public void WriteStarredState(DocumentSnapshot document) => throw new NotSupportedException();
        public void ActivateDocument(long documentId) => throw new NotSupportedException();
        public void BeforeOpenDocument(DocumentSnapshot document) => throw new NotSupportedException();
        public void SolutionClosing() => throw new NotSupportedException();
        public void Dispose() { }
        public event Action TabReconnected { add { } remove { } }
        public event EventHandler<AllTabsRestoredEventArgs> AllTabsRestored { add { } remove { } }
    }

    /// <summary>
    /// SSMS's connection XML, one element a connection; loading fails when <see cref="Throws"/> is set.
    /// </summary>
    internal sealed class FakeReaderWriter : IUIConnectionInfoStreamReaderWriter
    {
        public bool Throws;

        public ZalrilioUIConnectionInfo LoadFromStream(XmlReader reader)
        {
            if (Throws) throw new XmlException("Unknown connection format");
            // Reads one element of the shape SaveToStream writes. ServerType and DisplayName are
            // written but not read back.
            var element = (XElement)XNode.ReadFrom(reader);
            var connectionInfo = new ZalrilioUIConnectionInfo
            {
                ServerName = (string)element.Element("ServerName"),
                AuthenticationType = (int)element.Element("AuthenticationType"),
                UserName = (string)element.Element("UserName")
            };
            foreach (var option in element.Element("AdvancedOptions").Elements())
                connectionInfo.AddAdvancedOption(option.Name.LocalName, option.Value);
            return connectionInfo;
        }

        public void SaveToStream(ZalrilioUIConnectionInfo connectionInfo, XmlWriter writer, bool saveName)
        {
            writer.WriteStartElement("UIConnectionInfo");
            writer.WriteElementString("ServerType", connectionInfo.ServerType.ToString());
            writer.WriteElementString("ServerName", connectionInfo.ServerName);
            writer.WriteElementString("DisplayName", connectionInfo.DisplayName);
            // Invariant culture, so the number reads back the same under any locale.
            writer.WriteElementString("AuthenticationType", connectionInfo.AuthenticationType.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("UserName", connectionInfo.UserName);
            writer.WriteStartElement("AdvancedOptions");
            // Each advanced option becomes a child element named after the option, which
            // LoadFromStream reads back by local name.
            foreach (var (name, value) in connectionInfo.AdvancedOptions)
                writer.WriteElementString(name, value);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// The SSMS side of a reconnection: a "server" is a SQLite file named by the server name.
    /// </summary>
    internal sealed class FakeShell : IDatabaseConnectionCreator, IWindowConnector, IDocumentWrapper, IWindowWrapper, IPasswordPopulator
    {
        public readonly List<(IWindowWrapper window, ZalrilioUIConnectionGroupInfo group, IDbConnection connection)> Connected = new List<(IWindowWrapper, ZalrilioUIConnectionGroupInfo, IDbConnection)>();
        public readonly List<ZalrilioUIConnectionInfo> PasswordsAskedFor = new List<ZalrilioUIConnectionInfo>();
        public bool ConnectFails;

        /// <summary>
        /// The server name is used as the SQLite file path; the connection is not opened here.
        /// </summary>
        public IDbConnection GetConnectionFrom(ZalrilioUIConnectionInfo info) => new SqliteConnection("Data Source=" + info.ServerName);

        /// <summary>
        /// Every call is recorded, including refused ones, so tests can count calls that reached
        /// the window.
        /// </summary>
        public (bool, string) Connect(IWindowWrapper window, ZalrilioUIConnectionGroupInfo connectionInfo, IDbConnection connection)
        {
            Connected.Add((window, connectionInfo, connection));
            return ConnectFails ? (false, "Window refused the connection") : (true, "Connected");
        }

        /// <summary>
        /// The shell is its own active window, which is why tests expect it as the window that was
        /// connected.
        /// </summary>
        public IWindowWrapper ActiveWindow() => this;

        public Control GetView() => null;

        /// <summary>
        /// Records the request without filling in a password.
        /// </summary>
        public void PopulatePassword(ZalrilioUIConnectionInfo connectionInfo) => PasswordsAskedFor.Add(connectionInfo);
    }
}
