using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Checks production output files on the local disk before they are written again: whether a
/// file already holds the same bytes under the exact same name, and the file names and hashes
/// used for the content-addressed copies.
/// </summary>
public static class ProductionFileVerifier
{
    /// <summary>Lowercase hexadecimal text of the bytes.</summary>
    public static string LowerHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// A file-name stem from an id: letters, digits, underscore and hyphen, at most 64 characters;
    /// the fallback when nothing is left.
    /// </summary>
    public static string SafeFileName(string? value, string fallback)
    {
        var safe = Regex.Replace(value ?? "", "[^a-zA-Z0-9_-]+", "-", RegexOptions.None, TimeSpan.FromMilliseconds(50)).Trim('-');
        if (safe.Length > 64) safe = safe[..64].Trim('-');
        return safe.Length == 0 ? fallback : safe;
    }

    /// <summary>
    /// True when the path lies inside the folder, a file with exactly that name (same letter case)
    /// exists there, and it holds exactly these bytes. Where the disk cannot be read (the browser)
    /// the answer is false, so the file is written again.
    /// </summary>
    public static bool SameCaseFileSync(string folder, string path, byte[] bytes)
    {
        try
        {
            var root = Path.GetFullPath(folder);
            var full = Path.GetFullPath(path);
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return false;
            var directory = Path.GetDirectoryName(full);
            var name = Path.GetFileName(full);
            if (directory is null || !Directory.Exists(directory) ||
                !Directory.EnumerateFiles(directory).Any(f => string.Equals(Path.GetFileName(f), name, StringComparison.Ordinal)))
                return false;
            var info = new FileInfo(full);
            return info.Length == bytes.Length && File.ReadAllBytes(full).AsSpan().SequenceEqual(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
