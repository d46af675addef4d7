namespace ZalvoTo.Core.Interfaces
{
    /// <summary>
    /// Where a project is stored.
    /// </summary>
    public enum ProjectStorageMode
    {
        Local,
        Cloud,
        // Names other parts use for the same two places.
        Auto = Local,
        LocalBrowser = Local,
        LocalWindows = Local,
        LocalServer = Local,
        LocalWorkspace = Local,
        CloudAccount = Cloud
    }
}
