using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalriLio.SqlPrompt.TabHistory.Tests
{
    public sealed class DocumentStoreTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private DocumentStore NewStore(string instanceId = "this")
        {
            return new DocumentStore(new InstanceManager(instanceId), Path.Combine(_folder, "history.db"), instanceId);
        }

        [Fact]
        public void NewDatabaseFindsCreatedDocument()
        {
            var store = NewStore();
            var documentId = store.CreateDocument("Query1.sql", "C:\\Query1.sql", true, "SELECT 1");

            var found = store.FindDocuments("SELECT").Single();

            Assert.Equal(documentId, found.DocumentId);
            Assert.Equal("Query1.sql", found.Name);
            Assert.True(found.IsOpen);
            store.Dispose();
        }
    }
}
