// Stand-in for an LLM provider, which cannot be had here: what the code a prompt supplies declares.
// Each fenced code block (between "```" lines), named by the file on the line above it where there is
// one, is read for the types it declares (class, record, struct, interface, enum); a type uses
// another where the other's name appears as a word in its own part of the code (from its
// declaration to the next).
using System.Text.RegularExpressions;

namespace Llm;

public static partial class CodeRules
{
    /// <summary>Sentences naming the types the supplied code declares and which uses which; null when it declares none.</summary>
    public static string? Types(string prompt)
    {
        var types = new List<(string Kind, string Name, string File, string Body)>();
        foreach (Match block in FencedBlock().Matches(prompt ?? ""))
        {
            var code = block.Groups[2].Value;
            var declared = Declaration().Matches(code).ToList();
            for (var i = 0; i < declared.Count; i++)
            {
                var end = i + 1 < declared.Count ? declared[i + 1].Index : code.Length;
                types.Add((declared[i].Groups[1].Value, declared[i].Groups[2].Value, block.Groups[1].Value,
                    code[(declared[i].Index + declared[i].Length)..end]));
            }
        }

        if (types.Count == 0)
            return null;
        var kinds = types.Select(t => t.Kind).Distinct().ToList();
        var noun = kinds.Count > 1 ? "types" : kinds[0] == "class" ? "classes" : kinds[0] + "s";
        var lines = new List<string>
        {
            $"The supplied code declares {types.Count} {(types.Count == 1 ? kinds[0] : noun)}: " +
            string.Join(", ", types.Select(t => t.File.Length > 0 ? $"{t.Name} ({t.File})" : t.Name)) + "."
        };
        foreach (var type in types.Where(_ => types.Count > 1))
        {
            var used = types.Where(o => o.Name != type.Name && Regex.IsMatch(type.Body, $@"\b{Regex.Escape(o.Name)}\b")).Select(o => o.Name).Distinct().ToList();
            lines.Add(used.Count > 0 ? $"{type.Name} uses {string.Join(" and ", used)}." : $"{type.Name} uses none of the others.");
        }

        return string.Join("\n", lines);
    }

    [GeneratedRegex(@"^(?:[^\S\n]*(?:File:[^\S\n]*)?([^\s`]+\.\w+)[^\S\n]*\n)?```[^\n]*\n(.*?)^```", RegexOptions.Multiline | RegexOptions.Singleline)]
    private static partial Regex FencedBlock();

    [GeneratedRegex(@"\b(class|record|struct|interface|enum)\s+(?!(?:class|struct)\b)([A-Za-z_]\w*)")]
    private static partial Regex Declaration();
}
