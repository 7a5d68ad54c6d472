namespace ZalriLio.SqlPrompt.TabHistory
{
    /// <summary>
    /// Both reload paths mark the pending tabs closed in the store before doing anything else with
    /// them.
    /// </summary>
    public interface ITabCreator
    {
        void OpenDocument(DocumentSnapshot document);
        void MarkTabsToReopenAsClosed();
        /// <summary>
        /// Reload the document that were open when the product was closed
        /// </summary>
        void ReloadOpenTabs();
    }
}
