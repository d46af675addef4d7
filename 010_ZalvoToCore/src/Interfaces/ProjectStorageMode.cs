namespace ZalvoTo.Core.Interfaces
{
    /// <summary>
    /// Where a project is stored.
    /// </summary>
    public enum ProjectStorageMode
    {
        Local,
        Cloud
    }
}
