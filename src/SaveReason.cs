/*
 * Reasons passed along with each saved document version, explicitly numbered from 1 to 7.
 */
namespace ZalriLio.SqlPrompt.TabHistory
{
    public enum SaveReason
    {
        DocumentClosed = 1,    
        DocumentSaved = 2,
        QueryExecuted = 3,
        InitialOpen = 4,
        TabLostFocus = 5,
        SaveRequested = 6,
        StarredStateChanged = 7,
    }
}
