using System.Runtime.InteropServices.JavaScript;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Reads the OAuth redirect the browser is showing right now.
/// </summary>
public static class AuthRedirectInterop
{
    /// <summary>
    /// The single non-empty "code" query parameter of the current page address, or null when the
    /// page carries none, carries it twice, or does not run in a browser.
    /// </summary>
    public static string? TryGetCurrentAuthorizationCode()
    {
        if (!OperatingSystem.IsBrowser())
            return null;

        using var location = JSHost.GlobalThis.GetPropertyAsJSObject("location");
        var search = location?.GetPropertyAsString("search");

        string? code = null;
        foreach (var part in (search ?? string.Empty).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            if (pair.Length != 2 || Uri.UnescapeDataString(pair[0]) != "code")
                continue;
            if (code != null)
                return null;
            code = Uri.UnescapeDataString(pair[1].Replace('+', ' '));
        }

        return string.IsNullOrWhiteSpace(code) ? null : code;
    }
}
