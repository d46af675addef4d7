using System.Text;

namespace ZalvoTo.Shared.Services.UndoRedo;

/// <summary>
/// Keeps large undo texts in files instead of memory. In the browser the runtime's in-memory
/// file system holds them; on .NET they go to the temp folder.
/// </summary>
public static class UndoBlobStore
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "zalvoto-undo-blobs");

    /// <summary>Writes the text under a file named for the key and returns its path.</summary>
    public static string Save(string key, string content)
    {
        Directory.CreateDirectory(Root);
        var safe = string.Concat(key.Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' ? c : '_'));
        var path = Path.Combine(Root, safe + ".txt");
        File.WriteAllText(path, content, Encoding.UTF8);
        return path;
    }

    /// <summary>Reads a saved text; a blob that is gone reads as empty text.</summary>
    public static string Load(string path) =>
        File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;

    public static void Delete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
