using System.Text;

namespace ZalvoTo.Shared.Services;

/// <summary>Cleans result text before it is written as a durable output file.</summary>
public static class OutputPolicy
{
    /// <summary>
    /// Unix line endings, no control characters other than line breaks and tabs, no trailing
    /// spaces on a line, and one final line break.
    /// </summary>
    public static string Sanitize(string? content)
    {
        var text = (content ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        var clean = new StringBuilder(text.Length);
        foreach (var c in text)
            if (c is '\n' or '\t' || !char.IsControl(c)) clean.Append(c);
        var lines = clean.ToString().Split('\n').Select(line => line.TrimEnd());
        return string.Join("\n", lines).Trim('\n') + "\n";
    }
}
