/*
 * Tests TabCreator restoring tabs at startup and opening a document from history.
 * FakeTabWatcherAndOpener plays both the tab watcher and the document opener. Reconnection happens
 * on another thread, so tests wait up to s_BackgroundWait for the Reconnected event before
 * checking which ids and limit were passed.
 */
using System;
using System.Linq;
using Xunit;

namespace ZalriLio.SqlPrompt.TabHistory.Tests
{
    public sealed class TabCreatorTests : DatabaseTest
    {
        private static readonly TimeSpan s_BackgroundWait = TimeSpan.FromSeconds(10);

        private readonly FakeTabWatcherAndOpener _shell = new FakeTabWatcherAndOpener();

        private (DocumentStore, TabCreator) NewTabCreator(int tabsToRestore)
        {
            var store = NewStore();
            // A per-tab connection limit of 3, so the test can check that this value is passed on
            // to ReconnectTabs.
            var options = new FakeOptions { MaximumNumberOfTabsToRestore = tabsToRestore, MaximumNumberOfConnectionsToRestorePerTab = 3 };
            return (store, new TabCreator(store, _shell, _shell, options));
        }

        private static void CreateTabsToReopen(DocumentStore store, int count)
        {
            for (var i = 0; i < count; i++)
                store.MarkDocumentToReopen(store.CreateDocument($"Query{i}.sql", "", false, "SELECT " + i));
        }

        [Fact]
        public void ReloadOpenTabsOpensTheLastListedAndReconnectsThem()
        {
            var (store, tabCreator) = NewTabCreator(tabsToRestore: 2);
            CreateTabsToReopen(store, 3);
            // With 3 tabs listed and a limit of 2, the first listed is skipped (3 − 2 = 1) and the
            // last two are expected, in list order.
            var expected = store.GetDocumentsToOpen().Skip(1).Select(document => document.DocumentId).ToArray();

            tabCreator.ReloadOpenTabs();

            Assert.Equal(expected, _shell.Opened.Select(opened => opened.document.DocumentId));
            // Every tab opens while ReopeningTabs is true, and the flag is false again afterwards.
            Assert.All(_shell.Opened, opened => Assert.True(opened.reopeningTabs));
            Assert.False(_shell.ReopeningTabs);
            // None remain to open afterwards, including the skipped one.
            Assert.Empty(store.GetDocumentsToOpen());
            Assert.True(_shell.Reconnected.Wait(s_BackgroundWait));
            Assert.Equal(expected, _shell.ReconnectedIds);
            Assert.Equal(3, _shell.ReconnectedLimit);
        }

        [Fact]
        public void ReloadOpenTabsGoesOnPastDocumentThatFailsToOpen()
        {
            var (store, tabCreator) = NewTabCreator(tabsToRestore: 10);
            CreateTabsToReopen(store, 2);
            // Opening Query0.sql throws; reloading goes on to Query1.sql and still clears
            // ReopeningTabs.
            _shell.FailsToOpen = document => document.Name == "Query0.sql";

            tabCreator.ReloadOpenTabs();

            Assert.Equal("Query1.sql", _shell.Opened.Single().document.Name);
            Assert.False(_shell.ReopeningTabs);
        }

        [Fact]
        public void MarkTabsToReopenAsClosed()
        {
            var (store, tabCreator) = NewTabCreator(tabsToRestore: 10);
            CreateTabsToReopen(store, 2);

            // Both tabs are marked closed without being opened.
            tabCreator.MarkTabsToReopenAsClosed();

            Assert.Empty(store.GetDocumentsToOpen());
            Assert.Equal(2, store.FindDocuments().Count(document => !document.IsOpen));
            Assert.Empty(_shell.Opened);
        }

        [Fact]
        public void OpenDocumentOpensAndReconnectsIt()
        {
            var (store, tabCreator) = NewTabCreator(tabsToRestore: 10);
            store.MarkDocumentClosed(store.CreateDocument("Query.sql", "", false, "SELECT 1"));
            var snapshot = store.FindDocuments().Single();

            tabCreator.OpenDocument(snapshot);

            // The same snapshot object that was passed in reaches the opener.
            Assert.Same(snapshot, _shell.Opened.Single().document);
            Assert.True(_shell.Reconnected.Wait(s_BackgroundWait));
            Assert.Equal(new[] { snapshot.DocumentId }, _shell.ReconnectedIds);
        }
    }
}
