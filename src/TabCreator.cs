/*
 * Restores previously open tabs at startup and opens single history documents on request.
 * ReloadOpenTabs holds a named mutex while it reads the documents flagged for reopening, marks
 * every one of them closed, and keeps only the most recently closed ones up to the configured
 * limit. It then opens each one disconnected while the tab watcher's ReopeningTabs flag is set,
 * and hands reconnection to a background task. MarkTabsToReopenAsClosed performs only the clearing
 * step, under a mutex of the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using ZalriLio.SQLPrompt.UsageReporting.UsageData;
using ZalriLio.SQLPrompt.UsageReporting.UsageData.Reporting;
using ZalriLio.SqlPrompt.Core.Logging;
using ZalriLio.SqlPrompt.Metadata.Options;
using ZalriLio.SQLPrompt.UsageReporting.ErrorReporting;
namespace ZalriLio.SqlPrompt.TabHistory
{
    public sealed class TabCreator : ITabCreator
    {

        private static readonly ILog s_Logger = LogService.GetLogger(typeof(TabCreator));

        private readonly DocumentStore _documentStore;
        private readonly IDocumentOpener _documentOpener;
        private readonly ITabWatcher _tabWatcher;
        private readonly ITabMagicOptions _options;

        public TabCreator(DocumentStore documentStore,
            IDocumentOpener documentOpener,
            ITabWatcher tabWatcher,
            ITabMagicOptions options)
        {
            _documentStore = documentStore;
            _documentOpener = documentOpener;
            _tabWatcher = tabWatcher;
            _options = options;
        }

        public void ReloadOpenTabs()
        {
            // Both public reload methods build the mutex from the same type-based name.
            var mutex = new MutexWrapper(GetType().FullName + ".Mutex");

            var documentsToOpen = new List<DocumentSnapshot>();

            try
            {
                using (mutex.Take("Reload open tabs"))
                {
                    // Get all the tabs to reopen. They're sorted by last closed
                    var allDocumentsToOpen = _documentStore.GetDocumentsToOpen().Reverse().ToList();

                    // Mark all the documents to reopen as closed. Any crash after this point will not attempt
                    // to reopen these tabs
                    foreach (var document in allDocumentsToOpen)
                    {
                        // Every fetched document is marked closed, including those beyond the
                        // restore limit, so the extra ones are never offered for reopening again.
                        _documentStore.MarkDocumentClosed(document.DocumentId);
                    }

                    // Only reopen a certain number of tabs
                    documentsToOpen = allDocumentsToOpen.Take(_options.MaximumNumberOfTabsToRestore).Reverse().ToList();
                    
                    // In the selection just above, the first Reverse puts the most recently closed
                    // document first, Take keeps the limit, and the second Reverse restores store
                    // order. With documents A to E and a limit of 3, that gives E D C B A, then E
                    // D C, then C D E. Usage is reported only when at least one tab will be
                    // reopened.
                    if (documentsToOpen.Any())
                    {
                        UsageReportingService.GetUsageReporter(true)
                            .ReportProductUsage(ProductUsage.ProductUsageEventType.TabHistoryUsed);
                    }
                }
            }
            catch (TimeoutException e)
            {
                // Only a timeout is handled here. documentsToOpen then stays empty, so nothing is
                // opened and the reconnect task receives an empty array. Any other exception
                // propagates.
                s_Logger.Warn("Unable to retrieve tabs to reopen", e);
            }

            try
            {
                // The flag is reset in finally, so it is cleared even if the loop exits early.
                _tabWatcher.ReopeningTabs = true;

                foreach (var document in documentsToOpen)
                {
                    try
                    {
                        // Each document is opened on its own, so one failure does not stop the
                        // rest. The log names the document by its path only when the user chose
                        // that path, and otherwise by ID.
                        _documentOpener.OpenDocumentDisconnected(document);
                    }
                    catch (Exception e)
                    {
                        // If a failure occurs, log it but ignore the issue
                        s_Logger.WarnFormat("Failed to open document {0}: {1}",
                            document.IsUserChosenPath ? document.Path : "ID_" + document.DocumentId, e);
                    }
                }
            }
            finally
            {
                _tabWatcher.ReopeningTabs = false;
            }

            s_Logger.Debug("Attempting to reconnect tabs");
            // The reconnect work runs in the background without waiting. Its exceptions are caught
            // and logged inside the task, so they never reach this method's caller.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var documentIds = documentsToOpen.Select(x => x.DocumentId).ToArray();
                    
                    // The per-tab connection limit from the options is passed through here.
                    // OpenDocument instead relies on the interface default.
                    _tabWatcher.ReconnectTabs(documentIds, _options.MaximumNumberOfConnectionsToRestorePerTab);
                }
                catch (Exception e)
                {
                    s_Logger.Error($"Exception when attempting to reconnect tabs:\r\n{e}");
                    ErrorReporter.SendErrorWithRateLimit("Error when reconnecting tabs", e);
                }
            });
        }

        public void MarkTabsToReopenAsClosed()
        {
            // Unlike ReloadOpenTabs, this catches every exception rather than only timeouts, and
            // it applies no limit.
            try
            {
                var mutex = new MutexWrapper(GetType().FullName + ".Mutex");

                using (mutex.Take("Reload open tabs"))
                {
                    // Get all the tabs to reopen. They're sorted by last closed
                    var allDocumentsToOpen = _documentStore.GetDocumentsToOpen().ToList();

                    // Mark all the documents as closed
                    foreach (var document in allDocumentsToOpen)
                    {
                        _documentStore.MarkDocumentClosed(document.DocumentId);
                    }
                }
            }
            catch (Exception e)
            {
                s_Logger.Warn("Unable to retrieve tabs to reopen", e);
            }
        }

        public void OpenDocument(DocumentSnapshot document)
        {
            // The document is opened synchronously, then reconnected in a background task. Nothing
            // here catches exceptions thrown inside that task.
            _documentOpener.OpenDocumentDisconnected(document);

            // Reconnect the tab
            Task.Factory.StartNew(() =>
            {
                _tabWatcher.ReconnectTabs(new[] { document.DocumentId });
            });
        }

    }

}
