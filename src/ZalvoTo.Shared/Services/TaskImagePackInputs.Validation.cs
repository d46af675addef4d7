using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

public static partial class TaskImagePackInputs
{
    /// <summary>
    /// An image carried from a pack must be exactly the file its origin names: a PNG called after
    /// its item key directly in the owned pack folder, with a content hash, a pixel size and a
    /// size within the PNG limit.
    /// </summary>
    internal static void Validate(TaskProducedFile file, Guid root, TaskImagePackOrigin origin)
    {
        if (file == null || origin == null || root == Guid.Empty || file.RootId != root ||
            file.Kind != "image" || file.Id != "pack-" + origin.ItemKey ||
            !Regex.IsMatch(origin.Folder ?? "", "^vellelin-assets-" + root.ToString("N") + "-[a-f0-9]{32}$") ||
            file.Path != origin.Folder + "/" + origin.ItemKey + ".png" ||
            !Regex.IsMatch(origin.ManifestSha256 ?? "", "^[a-f0-9]{64}$") ||
            !Regex.IsMatch(file.Sha256 ?? "", "^[a-f0-9]{64}$") ||
            file.Bytes is < 1 or > 20_000_000 || file.Width < 1 || file.Height < 1)
            throw new IOException("An image-pack input does not match its recorded origin.");
    }
}
