// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): where the in-memory backend keeps its data between page loads. A hosted backend
// outlives the page, and a provider sign-in reloads the page on its way back, so in a browser the
// backend's state is kept in the page origin's localStorage; elsewhere (tests) nothing is kept.
using System.Runtime.InteropServices.JavaScript;

namespace Supabase.Backend;

internal static class BrowserStore
{
    public static string? Get(string key)
    {
        if (!OperatingSystem.IsBrowser()) return null;
        using var storage = JSHost.GlobalThis.GetPropertyAsJSObject("localStorage");
        var value = storage?.GetTypeOfProperty(key) == "string" ? storage.GetPropertyAsString(key) : null;
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>Null empties the entry.</summary>
    public static void Set(string key, string? value)
    {
        if (!OperatingSystem.IsBrowser()) return;
        using var storage = JSHost.GlobalThis.GetPropertyAsJSObject("localStorage");
        storage?.SetProperty(key, value ?? "");
    }
}
