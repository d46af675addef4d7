namespace ZalvoTo.Core.Interfaces
{
    /// <summary>
    /// Whether projects may be stored in the cloud, read from the settings ProjectStorage:Mode and
    /// ProjectStorage:CloudProjectsEnabled. An explicit CloudProjectsEnabled of true or false
    /// decides; otherwise a Mode naming the cloud turns it on. With neither set, projects stay
    /// local.
    /// </summary>
    public static class ProjectCloudStoragePolicy
    {
        public static bool IsEnabled(string? mode, string? cloudProjectsEnabled)
        {
            if (bool.TryParse(cloudProjectsEnabled?.Trim(), out var enabled))
                return enabled;

            return Enum.TryParse<ProjectStorageMode>(mode?.Trim(), ignoreCase: true, out var parsed) &&
                   parsed == ProjectStorageMode.Cloud;
        }
    }
}
