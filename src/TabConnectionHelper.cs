using System;
using System.Collections.Generic;
using System.Data;
using ZalriLio.SQLQueryKeeper;
using ZalriLio.SqlPrompt.TabHistory.Shell;

namespace ZalriLio.SqlPrompt.TabHistory
{
    /// <summary>
    /// Reconnects restored tabs. Groups that failed are remembered for this helper's lifetime, so
    /// later tabs using the same servers are not retried.
    /// </summary>
    public sealed class TabConnectionHelper : ITabConnectionHelper
    {
        private readonly IDocumentStore _store;
        private readonly IDatabaseConnectionCreator _databaseConnectionCreator;
        private readonly IConnectionInfoUtils _uiConnectionInfoUtils;
        private readonly IWindowConnector _windowConnector;
        private readonly HashSet<ZalrilioUIConnectionGroupInfo> _failedConnections; 

        public TabConnectionHelper(IDocumentStore store, 
            IDatabaseConnectionCreator databaseConnectionCreator,
            IConnectionInfoUtils uiConnectionInfoUtils,
            IWindowConnector windowConnector)
        {
            _store = store;
            _databaseConnectionCreator = databaseConnectionCreator;
            _uiConnectionInfoUtils = uiConnectionInfoUtils;
            _windowConnector = windowConnector;
            // Groups compare by their set of server names. A failure on one group therefore also
            // skips other groups with the same servers, whatever their databases or credentials.
            _failedConnections = new HashSet<ZalrilioUIConnectionGroupInfo>(new UIConnectionGroupInfoComparer());
        }

        public (bool, string) TryReconnectTab(long documentId, IDocumentWrapper document, int maximumNumberOfConnectionsToRestore)
        {
            var connectionString = _store.GetConnectionString(documentId);

            var connectionInfo = _uiConnectionInfoUtils.FromConnectionString(connectionString);
            // A document with no stored connection string yields null. It is reported with the
            // same message as a previous failure.
            if (connectionInfo == null || _failedConnections.Contains(connectionInfo))
            {
                return (false, "Skipping connection attempt due to previous failure");
            }

            // Don't connect if the document has more connections than the user (or vendor) allows
            if (connectionInfo.Count > maximumNumberOfConnectionsToRestore)
            {
                return (false, "Skipping connection attempt due to maximum reconnection limit reached");
            }

            IDbConnection connection = null;
            // Only single-connection groups get an opened connection here; other groups pass null
            // to the window connector.
            if (connectionInfo.Count == 1)
            {
                var singleConnectionInfo = connectionInfo[0];
                connection = _databaseConnectionCreator.GetConnectionFrom(singleConnectionInfo);
                try
                {
                    // A missing user name matters only for non-Windows authentication. This return
                    // does not add the group to the failed set.
                    if (string.IsNullOrEmpty(singleConnectionInfo.UserName) &&
                        singleConnectionInfo.AuthenticationType != 0 // 0 is Windows authentication, the default
                    )
                    {
                        return (false, "Skipping connection attempt due to lack of username");
                    }

                    connection.Open();
                }
                catch
                {
                    // Errors while recording the failure or disposing are swallowed, so the
                    // failure result is still returned.
                    try
                    {
                        _failedConnections.Add(connectionInfo);
                        connection.Dispose();
                    }
                    catch
                        { }

                    return (false, "Failed to open connection");
                }
            }

            var window = document.ActiveWindow();

            var result = _windowConnector.Connect(window, connectionInfo, connection);
            // A failed window connect is also remembered, so later tabs with the same servers are
            // skipped.
            if (!result.Item1)
            {
                _failedConnections.Add(connectionInfo);
            }

            return result;
        }
    }
}
