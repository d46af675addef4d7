/*
 * Turns storage references (absolute URLs, or relative paths with queries, percent escapes or
 * backslashes) into one canonical form, then answers questions about that form. Each public method
 * first calls NormalizeStorageReference, so the checks and the object keys all work from the same
 * string. Absolute URIs go through TryNormalizeAbsoluteUri. Relative input loses its query and
 * fragment before unescaping. In both cases a leading ".vellelin/" folder is dropped, and a
 * GUID-led path of two or more segments, or a "public" path of three or more, gains the "assets/"
 * prefix.
 */
namespace ZalvoTo.Web.Services;

internal static class CloudAssetPath
{
    private const string AssetsPrefix = "assets/";
    private const string ProjectDataPrefix = ".vellelin/";
    private const string PublicPrefix = AssetsPrefix + "public/";

    public static string NormalizeStorageReference(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim();
        // If the absolute URI yields null, the trimmed original is returned as is, query included.
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var absoluteUri))
        {
            return TryNormalizeAbsoluteUri(absoluteUri) ?? normalized;
        }

        // Example: "\Proj%20X\file.png?v=2" loses "?v=2", unescapes to "\Proj X\file.png", then
        // becomes "Proj X/file.png".
        normalized = StripQueryAndFragment(normalized);
        normalized = Uri.UnescapeDataString(normalized);
        normalized = normalized.Replace('\\', '/').TrimStart('/');

        if (normalized.StartsWith(ProjectDataPrefix, StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[ProjectDataPrefix.Length..];
        }

        normalized = NormalizeSegments(normalized);
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A GUID needs at least one segment after it, so a bare GUID stays unprefixed.
        if (segments.Length >= 2 && Guid.TryParse(segments[0], out _))
        {
            return AssetsPrefix + normalized;
        }

        if (segments.Length >= 3 && string.Equals(segments[0], "public", StringComparison.OrdinalIgnoreCase))
        {
            return AssetsPrefix + normalized;
        }

        return normalized;
    }

    public static bool IsCloudAssetPath(string? value)
    {
        var normalized = NormalizeStorageReference(value);
        if (!normalized.StartsWith(AssetsPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // "assets/public/a" has three segments but fails the public rule below, which needs at
        // least four.
        if (segments.Length < 3)
        {
            return false;
        }

        if (string.Equals(segments[1], "public", StringComparison.OrdinalIgnoreCase))
        {
            return segments.Length >= 4;
        }

        // Any other path counts only when its second segment is a GUID.
        return Guid.TryParse(segments[1], out _);
    }

    public static bool IsPublicAssetPath(string? value)
    {
        return NormalizeStorageReference(value).StartsWith(PublicPrefix, StringComparison.OrdinalIgnoreCase);
    }

    public static string ToObjectKey(string? value)
    {
        var normalized = NormalizeStorageReference(value);
        // Example: "assets/<guid>/x.png" gives the key "<guid>/x.png".
        return normalized.StartsWith(AssetsPrefix, StringComparison.OrdinalIgnoreCase)
            ? normalized[AssetsPrefix.Length..]
            : normalized.TrimStart('/');
    }

    private static string? TryNormalizeAbsoluteUri(Uri absoluteUri)
    {
        var path = Uri.UnescapeDataString(absoluteUri.AbsolutePath ?? string.Empty)
            .Replace('\\', '/')
            .TrimStart('/');

        if (path.StartsWith(ProjectDataPrefix, StringComparison.OrdinalIgnoreCase))
        {
            path = path[ProjectDataPrefix.Length..];
        }

        var assetsIndex = path.IndexOf(AssetsPrefix, StringComparison.OrdinalIgnoreCase);
        if (assetsIndex >= 0)
        {
            return NormalizeSegments(path[assetsIndex..]);
        }

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length >= 2 && Guid.TryParse(segments[0], out _))
        {
            return AssetsPrefix + NormalizeSegments(string.Join('/', segments));
        }

        if (segments.Length >= 3 && string.Equals(segments[0], "public", StringComparison.OrdinalIgnoreCase))
        {
            return AssetsPrefix + NormalizeSegments(string.Join('/', segments));
        }

        return null;
    }

    private static string StripQueryAndFragment(string value)
    {
        // Cuts at whichever of '?' or '#' comes first.
        var queryIndex = value.IndexOfAny(['?', '#']);
        return queryIndex >= 0 ? value[..queryIndex] : value;
    }

    private static string NormalizeSegments(string value)
    {
        // Collapses repeated slashes and drops leading and trailing ones, so "a//b/" becomes
        // "a/b".
        return string.Join("/", value.Split('/', StringSplitOptions.RemoveEmptyEntries));
    }
}
