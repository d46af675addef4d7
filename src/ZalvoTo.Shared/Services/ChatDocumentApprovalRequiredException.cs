namespace ZalvoTo.Shared.Services;

/// <summary>
/// Stops a chat reply because a selected document changed or could not be re-read, so its text
/// must be approved again before it is sent.
/// </summary>
public sealed class ChatDocumentApprovalRequiredException(string fileName)
    : InvalidOperationException($"Review \"{fileName}\" again before sending it to Chat. Its cached text no longer matches the file.")
{
    public string FileName => fileName;
}
