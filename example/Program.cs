/*
 * Stores each given file's text as a closed document in a history database, then prints the
 * matching documents grouped under date headings. One fresh Guid serves as the instance id for
 * both the InstanceManager and the DocumentStore. The store is disposed before the manager.
 */
using System;
using System.IO;

namespace ZalriLio.SqlPrompt.TabHistory.Example
{
    /// <summary>
    /// Records .sql files as closed tabs in a history database, then lists the history by date.
    /// Usage: example &lt;database file&gt; [--find TEXT] [file.sql ...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: example <database file> [--find TEXT] [file.sql ...]");
                return 1;
            }

            var instanceId = Guid.NewGuid().ToString();
            var instanceManager = new InstanceManager(instanceId);
            var store = new DocumentStore(instanceManager, Path.GetFullPath(args[0]), instanceId);
            var toFind = "";

            for (var i = 1; i < args.Length; i++)
            {
                // A trailing --find with no value falls through and is read as a file path.
                if (args[i] == "--find" && i + 1 < args.Length)
                {
                    toFind = args[++i];
                    continue;
                }

                var path = Path.GetFullPath(args[i]);
                var contents = File.ReadAllText(path);
                // A path the store already opens gets a new saved version; otherwise a document is
                // created.
                if (store.TryOpenDocument(path, out var documentId))
                    store.SaveDocumentVersion(documentId, SaveReason.DocumentSaved, contents, null);
                else
                    documentId = store.CreateDocument(Path.GetFileName(path), path, true, contents);
                store.MarkDocumentClosed(documentId);
            }

            var bucketer = new HistoricDateTimeBucketer(DateTime.Now);
            // The last printed bucket, so a heading appears only when consecutive documents change
            // bucket.
            string heading = null;
            foreach (var document in store.FindDocuments(toFind))
            {
                var bucket = bucketer.CalculateBucket(document.LastClosed.ToLocalTime());
                if (bucket != heading)
                    Console.WriteLine(heading = bucket);
                Console.WriteLine($"  {document.DocumentId} {document.Name}{(document.IsOpen ? " (open)" : "")}{(document.Starred ? " (starred)" : "")}");
            }

            store.Dispose();
            instanceManager.Dispose();
            return 0;
        }
    }
}
