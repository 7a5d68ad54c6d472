/*
 * Contract for fetching a document's stored text by its numeric ID.
 */
namespace ZalriLio.SqlPrompt.TabHistory
{
    public interface IDocumentContentsRetriever
    {
        string GetContents(long documentId);
    }
}
