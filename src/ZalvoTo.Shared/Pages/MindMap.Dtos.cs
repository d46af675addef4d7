namespace ZalvoTo.Shared.Pages;

public partial class MindMap
{
    /// <summary>File kinds a missing asset may be found again under, by its file stem.</summary>
    private static readonly string[] RecoverableAssetExtensions =
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".svg", ".mp4", ".webm", ".mov", ".ogv", ".pdf"
    };

    /// <summary>The canvas camera and cursor as the script reports them.</summary>
    public sealed class MindMapCameraState
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double CursorX { get; set; }
        public double CursorY { get; set; }
    }
}
