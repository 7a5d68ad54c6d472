using ZalriLio.SqlPrompt.TabHistory;
using ZalriLio.SqlPrompt.TabHistory.Shell;

namespace ZalriLio.SQLQueryKeeper
{
    /// <summary>
    /// Returns success plus a message. On failure the message gives the reason; groups over the
    /// connection limit are skipped.
    /// </summary>
    public interface ITabConnectionHelper
    {
        /// <summary>
        ///     Tries to reconnect the specified document.
        /// </summary>
        /// <param name="documentId">ID of the document.</param>
        /// <param name="document">The document.</param>
        /// <returns>bool: True if the connection was successful, False otherwise</returns>
        (bool, string) TryReconnectTab(long documentId, IDocumentWrapper document, int maximumNumberOfConnectionsToRestore);
    }
}
