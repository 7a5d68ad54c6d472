using System;

namespace ZalriLio.SqlPrompt.TabHistory
{
    /// <summary>
    /// Interface for events that happen around a solution
    /// </summary>
    public interface ISolutionEventWatcher
    {
        /// <summary>
        /// An event raised before a solution closes. Useful as a signal that all tabs are about to close
        /// </summary>
        event Action BeforeCloseSolution;
    }
}
