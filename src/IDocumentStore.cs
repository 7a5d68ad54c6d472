/*
 * Contract for the persisted tab history: open, closed and reopen marks, names and paths, starred
 * state, and saved versions with their reason, contents and connection string.
 */
using ZalriLio.SqlPrompt.Metadata;

namespace ZalriLio.SqlPrompt.TabHistory
{
    public interface IDocumentStore
    {
        bool TryOpenDocument(string path, out long documentId);
        void MarkDocumentClosed(long documentId);
        void MarkDocumentOpen(long documentId);

        string GetConnectionString(long documentId);
        /// <summary>
        /// The returned long is the document ID that the other members take.
        /// </summary>
        long CreateDocument(string name, string path, bool isUserChosenPath, string initialContent);
        void RenameDocument(long documentId, string newName, string newPath, bool userChosenPath = true);
        void RemoveDocument(long documentId);
        void MarkDocumentToReopen(long documentId);
        void SaveDocumentVersion(long documentId, SaveReason saveReason, string contents, string connectionInfoString);

        void MarkAsStarred(long documentId);
        void MarkAsUnstarred(long documentId);
    }
}
