namespace ZalvoTo.Core.Constants;

/// <summary>
/// Node and edge type names of the project code graph, in the lower-case form the graph uses.
/// </summary>
public static class NodeTypes
{
    public const string Namespace = "namespace";
    public const string Module = "module";
    public const string Class = "class";
    public const string Interface = "interface";
    public const string Struct = "struct";
    public const string Function = "function";
    public const string Imports = "imports";

    /// <summary>
    /// Trimmed and lower-cased, with the other spellings of a type mapped to its name here:
    /// "Method" gives "function", "import" gives "imports". Null or blank gives "".
    /// </summary>
    public static string Normalize(string? type)
    {
        var value = (type ?? string.Empty).Trim().ToLowerInvariant();
        return value switch
        {
            "method" => Function,
            "import" => Imports,
            _ => value
        };
    }
}
