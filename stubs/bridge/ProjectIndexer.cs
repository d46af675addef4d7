// Stand-in for the local companion program ("the bridge"), which is another product and cannot be
// had here: the project index behind /code. It reads the source files of a folder, finds their
// types and functions line by line with patterns per language, and builds the graph the code view
// draws: a node per file and per symbol, "contains" edges from a file or type to what it declares,
// and "references" edges from a file to the files declaring the types it names.
using System.Text.RegularExpressions;

namespace Bridge;

public static partial class ProjectIndexer
{
    private const int MaxFiles = 2_000;
    private const long MaxFileBytes = 512 * 1024;

    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".vs", ".idea", ".vellelin", "bin", "obj", "node_modules", "dist", "build", "target", "__pycache__", ".venv", "venv"
    };

    private static readonly Dictionary<string, string> Languages = new(StringComparer.OrdinalIgnoreCase)
    {
        [".cs"] = "csharp", [".java"] = "java", [".kt"] = "kotlin", [".ts"] = "typescript", [".tsx"] = "typescript",
        [".js"] = "javascript", [".jsx"] = "javascript", [".mjs"] = "javascript", [".py"] = "python",
        [".go"] = "go", [".rs"] = "rust", [".swift"] = "swift", [".cpp"] = "cpp", [".hpp"] = "cpp",
        [".h"] = "cpp", [".c"] = "c", [".php"] = "php", [".rb"] = "ruby", [".razor"] = "razor"
    };

    public static object Build(string root)
    {
        var files = new List<object>();
        var nodes = new List<GraphNode>();
        var edges = new List<GraphEdge>();
        var groups = new SortedSet<string>(StringComparer.Ordinal);
        var typeFiles = new Dictionary<string, string>(StringComparer.Ordinal);
        var fileWords = new List<(string FileId, HashSet<string> Words)>();
        var totalSymbols = 0;

        foreach (var full in SourceFiles(root).Take(MaxFiles))
        {
            var relative = Path.GetRelativePath(root, full).Replace('\\', '/');
            var language = Languages[Path.GetExtension(full)];
            var group = relative.Contains('/') ? relative[..relative.IndexOf('/')] : "(root)";
            groups.Add(group);
            var fileId = "file:" + relative;
            var text = File.ReadAllText(full);
            var symbols = Parse(language, text);
            totalSymbols += Count(symbols);

            nodes.Add(new GraphNode(fileId, null, null, "file", Path.GetFileName(relative), group, relative,
                null, null, 0, null, symbols.Select(s => s.Name).ToList()));
            AddSymbolNodes(symbols, relative, group, fileId, fileId, nodes, edges, typeFiles);
            fileWords.Add((fileId, Words().Matches(text).Select(m => m.Value).ToHashSet(StringComparer.Ordinal)));

            var modified = File.GetLastWriteTimeUtc(full).ToString("O");
            files.Add(new
            {
                path = relative,
                language,
                parseEngine = "pattern",
                updatedAt = DateTimeOffset.UtcNow.ToString("O"),
                modifiedAt = modified,
                ownership = "project",
                origin = "workspace",
                isGenerated = relative.Contains(".g.", StringComparison.Ordinal) || relative.Contains(".generated.", StringComparison.Ordinal),
                isExternal = false,
                packageManager = "",
                manifestPath = "",
                isGitTracked = false,
                symbols = symbols.Select(ToJson).ToList()
            });
        }

        foreach (var (fileId, words) in fileWords)
        {
            foreach (var target in words.Where(typeFiles.ContainsKey).Select(w => typeFiles[w]).Distinct())
            {
                if (target != fileId)
                    edges.Add(new GraphEdge($"references:{fileId}->{target}", fileId, target, "references"));
            }
        }

        return new
        {
            rootPath = root,
            openedAt = DateTimeOffset.UtcNow.ToString("O"),
            totalFiles = files.Count,
            totalSymbols,
            files,
            nodes,
            edges,
            layoutHint = new { groups }
        };
    }

    /// <summary>The symbols a single file declares, for the change feed's count; 0 for other files.</summary>
    public static int CountSymbols(string fullPath)
    {
        if (!Languages.TryGetValue(Path.GetExtension(fullPath), out var language) || !File.Exists(fullPath) ||
            new FileInfo(fullPath).Length > MaxFileBytes)
            return 0;
        return Count(Parse(language, File.ReadAllText(fullPath)));
    }

    private static IEnumerable<string> SourceFiles(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(folder).Order(StringComparer.Ordinal).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var entry in entries.Where(File.Exists))
            {
                if (Languages.ContainsKey(Path.GetExtension(entry)) && new FileInfo(entry).Length <= MaxFileBytes)
                    yield return entry;
            }

            // Pushed in reverse so that subfolders are read in name order.
            foreach (var entry in entries.Where(Directory.Exists).Reverse())
            {
                if (!SkippedFolders.Contains(Path.GetFileName(entry)))
                    pending.Push(entry);
            }
        }
    }

    private sealed class Symbol(string name, string kind, int line, string signature)
    {
        public string Name { get; } = name;
        public string Kind { get; } = kind;
        public int Line { get; } = line;
        public string Signature { get; } = signature;
        public List<Symbol> Children { get; } = [];
    }

    /// <summary>
    /// Finds declarations line by line. A type holds the declarations that follow it while the
    /// nesting (braces, or indentation in Python) stays deeper than the type's own line.
    /// </summary>
    private static List<Symbol> Parse(string language, string text)
    {
        var top = new List<Symbol>();
        var open = new Stack<(Symbol Type, int Depth, bool Entered)>();
        var depth = 0;
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            var level = language == "python" ? line.Length - line.TrimStart().Length : depth;
            if (line.Trim().Length > 0)
            {
                while (open.Count > 0)
                {
                    var (type, typeDepth, entered) = open.Peek();
                    if (level > typeDepth) { if (!entered) { open.Pop(); open.Push((type, typeDepth, true)); } break; }
                    if (language == "python" || entered) open.Pop(); else break;
                }
            }

            var found = Declaration(language, line, open.Count > 0 ? open.Peek().Type.Name : null);
            if (found is not null)
            {
                var symbol = new Symbol(found.Value.Name, found.Value.Kind, i + 1, line.Trim());
                (open.Count > 0 ? open.Peek().Type.Children : top).Add(symbol);
                // A type whose body closes on its own line, or that has none, holds nothing.
                var net = line.Count(c => c == '{') - line.Count(c => c == '}');
                var bodyless = language != "python" &&
                               ((line.Contains('{') && net <= 0) || line.TrimEnd().EndsWith(';'));
                if (IsType(found.Value.Kind) && !bodyless)
                    open.Push((symbol, level, false));
            }

            if (language != "python")
                depth += line.Count(c => c == '{') - line.Count(c => c == '}');
        }

        return top;
    }

    private static (string Name, string Kind)? Declaration(string language, string line, string? enclosingType)
    {
        Match m;
        switch (language)
        {
            case "python":
                if ((m = PyClass().Match(line)).Success) return (m.Groups[1].Value, "class");
                if ((m = PyDef().Match(line)).Success) return (m.Groups[1].Value, enclosingType is null ? "function" : "method");
                return null;
            case "go":
                if ((m = GoType().Match(line)).Success) return (m.Groups[1].Value, m.Groups[2].Value);
                if ((m = GoFunc().Match(line)).Success) return (m.Groups[1].Value, "function");
                return null;
            case "rust":
                if ((m = RustType().Match(line)).Success) return (m.Groups[2].Value, m.Groups[1].Value);
                if ((m = RustFn().Match(line)).Success) return (m.Groups[1].Value, enclosingType is null ? "function" : "method");
                return null;
        }

        if ((m = TypeDecl().Match(line)).Success)
            return (m.Groups[2].Value, m.Groups[1].Value == "record" ? "class" : m.Groups[1].Value);
        if ((m = JsFunction().Match(line)).Success || (m = JsArrow().Match(line)).Success)
            return (m.Groups[1].Value, "function");
        if (enclosingType is not null && (m = Member().Match(line)).Success && !ControlWords.Contains(m.Groups[1].Value))
            return (m.Groups[1].Value, m.Groups[1].Value == enclosingType ? "constructor" : "method");
        return null;
    }

    private static readonly HashSet<string> ControlWords = new(StringComparer.Ordinal)
    {
        "if", "for", "foreach", "while", "switch", "catch", "using", "lock", "return", "new", "await", "throw", "else", "do", "try", "fixed", "when"
    };

    private static bool IsType(string kind) => kind is "class" or "interface" or "struct" or "enum" or "trait";

    private static int Count(List<Symbol> symbols) => symbols.Sum(s => 1 + Count(s.Children));

    private static object ToJson(Symbol s) => new { name = s.Name, kind = s.Kind, line = s.Line, children = s.Children.Select(ToJson).ToList() };

    private static void AddSymbolNodes(List<Symbol> symbols, string path, string group, string fileId, string parentId,
        List<GraphNode> nodes, List<GraphEdge> edges, Dictionary<string, string> typeFiles)
    {
        foreach (var s in symbols)
        {
            var id = $"symbol:{path}:{s.Line}:{s.Name}";
            nodes.Add(new GraphNode(id, fileId, parentId, s.Kind, s.Name, group, path, s.Name, s.Kind, s.Line, s.Signature,
                s.Children.Select(c => c.Kind is "method" or "function" or "constructor" ? c.Name + "()" : c.Name).ToList()));
            edges.Add(new GraphEdge($"contains:{parentId}->{id}", parentId, id, "contains"));
            if (IsType(s.Kind))
                typeFiles.TryAdd(s.Name, fileId);
            AddSymbolNodes(s.Children, path, group, fileId, id, nodes, edges, typeFiles);
        }
    }

    public sealed record GraphNode(string Id, string? FileId, string? ParentId, string Kind, string Label, string Group,
        string? FilePath, string? SymbolName, string? SymbolKind, int Line, string? Signature, List<string> Members);

    public sealed record GraphEdge(string Id, string From, string To, string Type);

    [GeneratedRegex(@"^\s*(?:(?:public|private|protected|internal|static|abstract|sealed|partial|export|default|readonly|final|open|data|declare)\s+)*(class|interface|struct|enum|record|trait)\s+([A-Za-z_]\w*)")]
    private static partial Regex TypeDecl();

    [GeneratedRegex(@"^\s*(?:(?:public|private|protected|internal|static|async|override|virtual|abstract|sealed|extern|unsafe|new|final|synchronized|partial)\s+)+(?:[\w<>\[\],\.\?]+\s+)?([A-Za-z_]\w*)\s*(?:<[^>]*>)?\s*\(")]
    private static partial Regex Member();

    [GeneratedRegex(@"^\s*(?:export\s+)?(?:default\s+)?(?:async\s+)?function\s*\*?\s*([A-Za-z_$][\w$]*)")]
    private static partial Regex JsFunction();

    [GeneratedRegex(@"^\s*(?:export\s+)?(?:const|let|var)\s+([A-Za-z_$][\w$]*)\s*=\s*(?:async\s*)?(?:\([^)]*\)|[A-Za-z_$][\w$]*)\s*=>")]
    private static partial Regex JsArrow();

    [GeneratedRegex(@"^\s*class\s+([A-Za-z_]\w*)")]
    private static partial Regex PyClass();

    [GeneratedRegex(@"^\s*(?:async\s+)?def\s+([A-Za-z_]\w*)")]
    private static partial Regex PyDef();

    [GeneratedRegex(@"^type\s+([A-Za-z_]\w*)\s+(struct|interface)")]
    private static partial Regex GoType();

    [GeneratedRegex(@"^func\s+(?:\([^)]*\)\s*)?([A-Za-z_]\w*)")]
    private static partial Regex GoFunc();

    [GeneratedRegex(@"^\s*(?:pub(?:\([^)]*\))?\s+)?(struct|enum|trait)\s+([A-Za-z_]\w*)")]
    private static partial Regex RustType();

    [GeneratedRegex(@"^\s*(?:pub(?:\([^)]*\))?\s+)?(?:async\s+)?fn\s+([A-Za-z_]\w*)")]
    private static partial Regex RustFn();

    [GeneratedRegex(@"[A-Za-z_]\w*")]
    private static partial Regex Words();
}
