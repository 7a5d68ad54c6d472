/*
 * Tests DocumentStore against a real SQLite file: creating and finding documents, saving versions,
 * changing tab state, removing documents, and upgrading an older schema. Sql reads the file
 * directly to check the schema version and row counts. Stores made with another instance id share
 * the same file. This lets the tests check that searches and reopen lists leave out other
 * instances, and that documents of instances still running are not reopened.
 */
using System.Linq;
using Xunit;

namespace ZalriLio.SqlPrompt.TabHistory.Tests
{
    public sealed class DocumentStoreTests : DatabaseTest
    {
        [Fact]
        public void NewDatabaseFindsCreatedDocument()
        {
            var store = NewStore();
            var documentId = store.CreateDocument("Query1.sql", "C:\\Query1.sql", true, "SELECT 1");

            var found = store.FindDocuments("SELECT").Single();

            Assert.Equal(documentId, found.DocumentId);
            Assert.Equal("Query1.sql", found.Name);
            Assert.True(found.IsOpen);
            // A freshly created database is expected to be at schema version 4.
            Assert.Equal(4L, Sql("SELECT Version FROM DatabaseVersion"));
        }

        [Fact]
        public void UpgradesVersion1DatabaseKeepingNewestVersion()
        {
            // Version 1 schema: Document has no starred column and DocumentVersion has no
            // connection column. The document has two versions, saved at times 1 and 2.
            Sql(@"CREATE TABLE Document ( DocumentId INTEGER PRIMARY KEY, Name TEXT, Path TEXT, IsUserChosenPath BOOLEAN,  IsOpen BOOLEAN, LastClosed INTEGER );
CREATE TABLE DocumentVersion ( DocumentVersionId INTEGER PRIMARY KEY, DocumentId INTEGER REFERENCES Document(DocumentId), DateSaved INTEGER, SaveReason TEXT, Contents TEXT );
INSERT INTO Document VALUES (1, 'Old.sql', 'C:\Old.sql', 1, 0, 1);
INSERT INTO DocumentVersion VALUES (1, 1, 1, 'InitialOpen', 'SELECT 1');
INSERT INTO DocumentVersion VALUES (2, 1, 2, 'DocumentSaved', 'SELECT 2');");

            var store = NewStore();

            Assert.Equal(4L, Sql("SELECT Version FROM DatabaseVersion"));
            // The upgrade keeps one version, the newer one (DateSaved 2, "SELECT 2"), and the
            // document comes out unstarred.
            Assert.Equal(1L, Sql("SELECT count(*) FROM DocumentVersion"));
            Assert.Equal("SELECT 2", store.GetContents(1));
            Assert.False(store.FindDocuments("Old").Single().Starred);
        }

        [Fact]
        public void RecordsTabText()
        {
            var store = NewStore();
            var documentId = store.CreateDocument("Query1.sql", "", false, "SELECT 1");

            store.SaveDocumentVersion(documentId, SaveReason.QueryExecuted, "SELECT 2", "<connection />");

            Assert.Equal("SELECT 2", store.GetContents(documentId));
            Assert.Equal("<connection />", store.GetConnectionString(documentId));
            // A snapshot from FindDocuments also yields the newest contents.
            Assert.Equal("SELECT 2", store.FindDocuments().Single().GetContents());
        }

        [Fact]
        public void SaveDocumentVersionWritesOnlyChanges()
        {
            var store = NewStore();
            var documentId = store.CreateDocument("Query1.sql", "", false, "SELECT 1");
            // This save attaches a connection string to unchanged text, and the reason
            // QueryExecuted is recorded.
            store.SaveDocumentVersion(documentId, SaveReason.QueryExecuted, "SELECT 1", "<connection />");

            store.SaveDocumentVersion(documentId, SaveReason.TabLostFocus, "SELECT 1", "<connection />");
            // Passing the same text again, with the same connection or with null, counts as no
            // change, so the recorded reason stays QueryExecuted.
            store.SaveDocumentVersion(documentId, SaveReason.TabLostFocus, "SELECT 1", null);
            Assert.Equal("QueryExecuted", Sql("SELECT SaveReason FROM DocumentVersion"));

            // New text with a null connection keeps the earlier connection string, and the
            // document still has one version row.
            store.SaveDocumentVersion(documentId, SaveReason.DocumentSaved, "SELECT 2", null);
            Assert.Equal("<connection />", store.GetConnectionString(documentId));
            Assert.Equal(1L, Sql("SELECT count(*) FROM DocumentVersion"));
        }

        [Fact]
        public void TracksTabState()
        {
            var store = NewStore();
            var documentId = store.CreateDocument("Query1.sql", "C:\\Query1.sql", true, "SELECT 1");
            // Reads the single document afresh at each call, so each assertion sees the state
            // after the store call before it.
            DocumentSnapshot Snapshot() => store.FindDocuments().Single();

            store.MarkDocumentClosed(documentId);
            Assert.False(Snapshot().IsOpen);
            // TryOpenDocument looks a document up by path, marks it open and returns its id; a
            // path that no document has gives false.
            Assert.True(store.TryOpenDocument("C:\\Query1.sql", out var openedId));
            Assert.Equal(documentId, openedId);
            Assert.True(Snapshot().IsOpen);
            Assert.False(store.TryOpenDocument("C:\\Other.sql", out _));

            // A document marked to reopen is listed by GetDocumentsToOpen until
            // MarkAllDocumentsClosed clears the list.
            store.MarkDocumentToReopen(documentId);
            Assert.Equal(documentId, store.GetDocumentsToOpen().Single().DocumentId);
            store.MarkAllDocumentsClosed();
            Assert.Empty(store.GetDocumentsToOpen());
            store.MarkDocumentOpen(documentId);
            Assert.True(Snapshot().IsOpen);

            store.RenameDocument(documentId, "Renamed.sql", "D:\\Renamed.sql");
            Assert.Equal(("Renamed.sql", "D:\\Renamed.sql"), (Snapshot().Name, Snapshot().Path));
            store.MarkAsStarred(documentId);
            Assert.True(Snapshot().Starred);
            store.MarkAsUnstarred(documentId);
            Assert.False(Snapshot().Starred);

            store.RemoveDocument(documentId);
            Assert.Empty(store.FindDocuments());
            // Removing a document also removes its versions.
            Assert.Equal(0L, Sql("SELECT count(*) FROM DocumentVersion"));
        }

        [Fact]
        public void FindsOpenTabsFirstThenNewestByNameOrContents()
        {
            var store = NewStore();
            var older = store.CreateDocument("Older.sql", "", false, "SELECT 'tab'");
            var open = store.CreateDocument("Open.sql", "", false, "SELECT 'tab'");
            var newer = store.CreateDocument("Newer tab.sql", "", false, "SELECT 1");
            store.CreateDocument("Other.sql", "", false, "SELECT 1");
            store.MarkDocumentClosed(older);
            store.MarkDocumentClosed(newer);

            // Open tabs come first, then closed ones, newest first. Newer was both created and
            // closed after older, so it comes before older either way. "Newer tab.sql" matches by
            // name, the other two by contents, and Other.sql does not match.
            Assert.Equal(new[] { open, newer, older }, store.FindDocuments("tab").Select(document => document.DocumentId));
        }

        [Fact]
        public void FindDocumentsTakesWildcardsLiterallyAndSkipsOtherInstances()
        {
            var store = NewStore();
            store.CreateDocument("Percent.sql", "", false, "SELECT '100%'");
            store.CreateDocument("Underscore.sql", "", false, "SELECT a_b");
            store.CreateDocument("Backslash.sql", "", false, "SELECT 'C:\\'");
            store.CreateDocument("Plain.sql", "", false, "SELECT 100, ab, 'C:'");
            NewStore("other").CreateDocument("Theirs.sql", "", false, "SELECT a_b");

            // "0%" must match only the literal text "100%"; used as a LIKE wildcard it would also
            // match "100" in Plain.sql. In the same way "a_" would match "ab", and the backslash
            // must not act as an escape.
            Assert.Equal("Percent.sql", store.FindDocuments("0%").Single().Name);
            Assert.Equal("Underscore.sql", store.FindDocuments("a_").Single().Name);
            Assert.Equal("Backslash.sql", store.FindDocuments(":\\").Single().Name);
        }

        [Fact]
        public void ListsOpenAndToReopenTabsWithContents()
        {
            var store = NewStore();
            var open = store.CreateDocument("Open.sql", "", false, "SELECT 1");
            var toReopen = store.CreateDocument("ToReopen.sql", "", false, "SELECT 2");
            var closed = store.CreateDocument("Closed.sql", "", false, "SELECT 3");
            // Open but empty, this document is expected to be left out, like the closed one.
            store.CreateDocument("Empty.sql", "", false, "");
            store.MarkDocumentToReopen(toReopen);
            store.MarkDocumentClosed(closed);

            // Sorted by id because the test does not fix the order in which the documents are
            // returned.
            Assert.Equal(new[] { open, toReopen }, store.GetDocumentsToOpen().Select(document => document.DocumentId).OrderBy(id => id));
        }

        [Fact]
        public void GetDocumentsToOpenLeavesOutTabsOfRunningInstances()
        {
            // Both documents belong to other instances; this test's own instance has none.
            NewStore("running").CreateDocument("Running.sql", "", false, "SELECT 1");
            NewStore("gone").CreateDocument("Gone.sql", "", false, "SELECT 2");

            // While "running" is held on another thread, only the document of the instance that is
            // gone is offered for reopening.
            using (new HeldOnOtherThread(() => new InstanceManager("running")))
            {
                Assert.Equal("Gone.sql", NewStore().GetDocumentsToOpen().Single().Name);
            }
        }

        [Fact]
        public void RemovesClosedDocumentsOlderThanGivenOne()
        {
            var store = NewStore();
            var old = store.CreateDocument("Old.sql", "", false, "SELECT 1");
            var starred = store.CreateDocument("Starred.sql", "", false, "SELECT 2");
            var open = store.CreateDocument("Open.sql", "", false, "SELECT 3");
            var given = store.CreateDocument("Given.sql", "", false, "SELECT 4");
            store.MarkAsStarred(starred);
            store.MarkDocumentClosed(old);
            store.MarkDocumentClosed(starred);
            store.MarkDocumentClosed(given);

            // Old is closed, unstarred and older than given, so only it is removed. Starred, open
            // and given itself stay, with one version each.
            store.RemoveDocumentsOlderThan(given);

            Assert.Equal(new[] { starred, open, given }, store.FindDocuments().Select(document => document.DocumentId).OrderBy(id => id));
            Assert.Equal(3L, Sql("SELECT count(*) FROM DocumentVersion"));
        }
    }
}
