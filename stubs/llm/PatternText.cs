// Stand-in for an LLM provider, which cannot be had here: strings that match a JSON Schema
// `pattern`. A small regular-expression reader for the subset that schemas use (anchors, literals,
// escapes such as \d \w \s \., character classes with ranges and negation, `.`, groups with
// alternation, and the quantifiers * + ? {n} {n,} {n,m}). The string is taken from a seed text
// where the seed's characters fit, so a key pattern gets a slug of the prompt's own words.
using System.Text;
using System.Text.RegularExpressions;

namespace Llm;

public static class PatternText
{
    /// <summary>A string matching <paramref name="pattern"/>, drawn from <paramref name="seed"/>; null when the pattern is beyond the subset.</summary>
    public static string? Conform(string pattern, string seed, int maxLength = int.MaxValue)
    {
        Regex check;
        try { check = new Regex(pattern); }
        catch (ArgumentException) { return null; }
        try
        {
            var position = 0;
            var sequence = ParseSequence(pattern, ref position);
            foreach (var text in new[] { seed, "" })
            {
                var input = new Seed(text);
                var output = new StringBuilder();
                Emit(sequence, input, output, maxLength);
                if (check.IsMatch(output.ToString()))
                    return output.ToString();
            }
        }
        catch (FormatException)
        {
            // A construct outside the subset: no string is made up for it.
        }

        return null;
    }

    private abstract record Atom
    {
        public int Min { get; set; } = 1;
        public int Max { get; set; } = 1;
    }

    private sealed record CharSet(Func<char, bool> Allows, string Choices) : Atom;

    private sealed record Group(List<List<Atom>> Branches) : Atom;

    private sealed record Anchor : Atom;

    private static List<Atom> ParseSequence(string pattern, ref int i)
    {
        var atoms = new List<Atom>();
        while (i < pattern.Length && pattern[i] is not ('|' or ')'))
        {
            var c = pattern[i++];
            Atom atom = c switch
            {
                '^' or '$' => new Anchor { Min = 0, Max = 0 },
                '(' => ParseGroup(pattern, ref i),
                '[' => ParseClass(pattern, ref i),
                '.' => new CharSet(ch => ch != '\n', "abcdefghijklmnopqrstuvwxyz"),
                '\\' => Escape(pattern[i++]),
                '*' or '+' or '?' or '{' => throw new FormatException(),
                _ => Literal(c)
            };
            if (atom is not Anchor) Quantify(atom, pattern, ref i);
            atoms.Add(atom);
        }

        return atoms;
    }

    private static Group ParseGroup(string pattern, ref int i)
    {
        if (i + 1 < pattern.Length && pattern[i] == '?' && pattern[i + 1] == ':') i += 2;
        var branches = new List<List<Atom>> { ParseSequence(pattern, ref i) };
        while (i < pattern.Length && pattern[i] == '|')
        {
            i++;
            branches.Add(ParseSequence(pattern, ref i));
        }

        if (i >= pattern.Length || pattern[i++] != ')') throw new FormatException();
        return new Group(branches);
    }

    private static CharSet ParseClass(string pattern, ref int i)
    {
        var negated = i < pattern.Length && pattern[i] == '^';
        if (negated) i++;
        var tests = new List<Func<char, bool>>();
        var first = true;
        while (i < pattern.Length && (pattern[i] != ']' || first))
        {
            first = false;
            var c = pattern[i++];
            if (c == '\\')
            {
                var escaped = Escape(pattern[i++]);
                tests.Add(escaped.Allows);
                continue;
            }

            if (i + 1 < pattern.Length && pattern[i] == '-' && pattern[i + 1] != ']')
            {
                var to = pattern[i + 1];
                i += 2;
                var from = c;
                tests.Add(ch => ch >= from && ch <= to);
            }
            else
                tests.Add(ch => ch == c);
        }

        if (i >= pattern.Length) throw new FormatException();
        i++;
        bool Allows(char ch) => tests.Any(t => t(ch)) != negated;
        return new CharSet(Allows, Choices(Allows));
    }

    private static CharSet Escape(char c) => c switch
    {
        'd' => new CharSet(char.IsAsciiDigit, "0123456789"),
        'w' => new CharSet(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_', "abcdefghijklmnopqrstuvwxyz0123456789_"),
        's' => new CharSet(char.IsWhiteSpace, " "),
        'D' or 'W' or 'S' or 'b' or 'B' or 'p' or 'P' => throw new FormatException(),
        _ => Literal(c)
    };

    private static CharSet Literal(char c) => new(ch => ch == c, c.ToString());

    private static void Quantify(Atom atom, string pattern, ref int i)
    {
        if (i >= pattern.Length) return;
        switch (pattern[i])
        {
            case '*': atom.Min = 0; atom.Max = int.MaxValue; i++; break;
            case '+': atom.Min = 1; atom.Max = int.MaxValue; i++; break;
            case '?': atom.Min = 0; atom.Max = 1; i++; break;
            case '{':
                var close = pattern.IndexOf('}', i);
                if (close < 0) throw new FormatException();
                var parts = pattern[(i + 1)..close].Split(',');
                atom.Min = int.Parse(parts[0]);
                atom.Max = parts.Length == 1 ? atom.Min : parts[1].Length == 0 ? int.MaxValue : int.Parse(parts[1]);
                i = close + 1;
                break;
            default: return;
        }

        if (i < pattern.Length && pattern[i] is '?' or '+') i++;
    }

    /// <summary>The printable ASCII characters a class allows, letters and digits first.</summary>
    private static string Choices(Func<char, bool> allows)
    {
        var order = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_ .:/";
        var all = order + new string(Enumerable.Range(32, 95).Select(n => (char)n).Where(ch => !order.Contains(ch)).ToArray());
        return new string(all.Where(allows).ToArray());
    }

    /// <summary>The seed read left to right; a run of characters no atom takes counts as one gap.</summary>
    private sealed class Seed(string text)
    {
        private int _at;

        public char? Peek => _at < text.Length ? text[_at] : null;

        public int Position => _at;

        public void Next() => _at++;

        public bool Done => _at >= text.Length;
    }

    private static void Emit(List<Atom> atoms, Seed seed, StringBuilder output, int maxLength)
    {
        for (var a = 0; a < atoms.Count; a++)
        {
            var atom = atoms[a];
            // An open repetition goes on only while the seed lasts (and not without end).
            var max = Math.Min(atom.Max, atom.Min + 64);
            var count = 0;
            while (count < max && output.Length < maxLength)
            {
                if (!TakeOne(atom, seed, output, count < atom.Min, maxLength))
                    break;
                count++;
            }
        }
    }

    /// <summary>One repetition of the atom: from the seed when it fits, else (when required) its first choice.</summary>
    private static bool TakeOne(Atom atom, Seed seed, StringBuilder output, bool required, int maxLength)
    {
        switch (atom)
        {
            case CharSet set:
                while (seed.Peek is { } ch)
                {
                    if (set.Allows(ch)) { seed.Next(); output.Append(ch); return true; }
                    // A separator in the seed becomes a hyphen or underscore where the class allows one.
                    if (!char.IsLetterOrDigit(ch))
                    {
                        seed.Next();
                        var joiner = set.Choices.FirstOrDefault(j => j is '-' or '_' or ' ');
                        if (joiner != default && output.Length > 0 && !"-_ ".Contains(output[^1]) && !seed.Done)
                        {
                            output.Append(joiner);
                            return true;
                        }

                        continue;
                    }

                    var folded = char.ToLowerInvariant(ch) == ch ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch);
                    if (set.Allows(folded)) { seed.Next(); output.Append(folded); return true; }
                    break;
                }

                if (!required || set.Choices.Length == 0) return false;
                output.Append(set.Choices[0]);
                return true;
            case Group group:
                var before = output.Length;
                var at = seed.Position;
                Emit(group.Branches[0], seed, output, maxLength);
                if (required || seed.Position > at) return output.Length > before || required;
                // An optional repetition that took nothing from the seed is not added.
                output.Length = before;
                return false;
            default:
                return false;
        }
    }
}
