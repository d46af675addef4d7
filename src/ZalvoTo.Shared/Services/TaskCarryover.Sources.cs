using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

public static partial class TaskCarryover
{
    /// <summary>
    /// A file may be carried only as a verified output of its source Task: inside that Task's own
    /// output folder, with a content hash, a size within the limits and a reusable type. A file
    /// from an exported image pack is checked against its pack origin instead.
    /// </summary>
    public static void ValidateSource(TaskProducedFile source, Guid sourceRootId, TaskImagePackOrigin? imagePack)
    {
        if (source == null || sourceRootId == Guid.Empty || source.RootId != sourceRootId)
            throw new IOException("A previous file does not belong to the source Task.");
        if (imagePack != null)
        {
            TaskImagePackInputs.Validate(source, sourceRootId, imagePack);
            return;
        }
        if (!TaskProducedFiles.SafePath(source.Path, sourceRootId) || source.Bytes is < 1 or > MaxBytes ||
            !Regex.IsMatch(source.Sha256 ?? "", "^[a-f0-9]{64}$"))
            throw new IOException("A previous file is not a verified output of the source Task.");
        try
        {
            Extension(source);
        }
        catch (InvalidOperationException exception)
        {
            throw new IOException(exception.Message, exception);
        }
    }
}
