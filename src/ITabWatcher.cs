using System;

namespace ZalriLio.SqlPrompt.TabHistory
{
    /// <summary>
    /// TabCreator sets ReopeningTabs for the whole reopen loop and resets it in a finally block.
    /// </summary>
    public interface ITabWatcher : IDisposable
    {
        void SaveActiveDocument();
        void RenameDocument(DocumentSnapshot document, string newName);
        void CloseDocument(DocumentSnapshot document);
        void WriteStarredState(DocumentSnapshot document);
        void ActivateDocument(long documentId);

        /// <summary>
        /// Whether we are currently reopening tabs during startup
        /// </summary>
        bool ReopeningTabs { get; set; }

        /// <summary>
        /// The default of int.MaxValue sets no per-tab limit. TabCreator passes the configured
        /// maximum instead.
        /// </summary>
        void ReconnectTabs(long[] documentIds, int maximumNumberOfConnectionsToRestorePerTab = int.MaxValue);
        void BeforeOpenDocument(DocumentSnapshot document);

        /// <summary>
        /// Event raised after a tab is asynchronously reconnected
        /// </summary>
        event Action TabReconnected;

        event System.EventHandler<AllTabsRestoredEventArgs> AllTabsRestored;

        void SolutionClosing();
    }
}
