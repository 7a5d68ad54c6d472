namespace ZalriLio.SqlPrompt.TabHistory
{
    /// <summary>
    /// Instance ids are plain strings; the caller's own id should not be passed.
    /// </summary>
    public interface IInstanceManager
    {
        /// <summary>
        /// Returns true if the other (i.e. not ours) instance id is currently running.
        /// </summary>
        /// <param name="otherInstanceId">The other instance id.</param>
        bool IsInstanceRunning(string otherInstanceId);
    }
}
