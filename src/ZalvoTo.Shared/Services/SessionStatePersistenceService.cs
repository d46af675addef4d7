/*
 * Reads and writes small UI session values (the last active board id, the open tabs and the
 * startup gallery preference) in browser localStorage through JS interop. Each value has its own
 * key, and every call swallows exceptions, so a failed read yields a default and a failed write
 * does nothing. Loads and persists are independent and need no call order, but each load can only
 * parse the text format its matching persist writes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Persists only UI session breadcrumbs.
/// </summary>
public sealed class SessionStatePersistenceService
{
    /// <summary>
    /// Keys in localStorage; the gallery key has a prefix and the two board keys do not, and
    /// ClearBoardSessionAsync removes only the two board keys.
    /// </summary>
    private const string LastActiveBoardIdKey = "LastActiveBoardId";
    private const string OpenTabsKey = "OpenTabs";
    private const string ShowProjectGalleryOnStartupKey = "MindCanvas.ShowProjectGalleryOnStartup";

    private readonly IJSRuntime _jsRuntime;

    public SessionStatePersistenceService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// Returns null when the key is absent, the stored text is not a Guid, or the interop call
    /// fails, so callers must treat null as "no previous board".
    /// </summary>
    public async Task<Guid?> LoadLastActiveBoardIdAsync()
    {
        try
        {
            var value = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", LastActiveBoardIdKey);
            // Guid.ToString in the persist method writes the default hyphenated form, which
            // TryParse reads back unchanged.
            return Guid.TryParse(value, out var boardId) ? boardId : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task PersistLastActiveBoardIdAsync(Guid boardId)
    {
        try
        {
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", LastActiveBoardIdKey, boardId.ToString());
        }
        catch
        {
            // Persistence is best-effort only.
        }
    }

    /// <summary>
    /// Never returns null: a missing or blank value, a JSON "null", an empty array, bad JSON or a
    /// failed call all give an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SessionTabState>> LoadOpenTabsAsync()
    {
        try
        {
            var value = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", OpenTabsKey);
            if (string.IsNullOrWhiteSpace(value))
            {
                return Array.Empty<SessionTabState>();
            }

            var tabs = JsonSerializer.Deserialize<List<SessionTabState>>(value);
            // A deserialized empty list is replaced with the shared empty array, so callers see
            // one shape for "no tabs".
            return tabs is { Count: > 0 } ? tabs : Array.Empty<SessionTabState>();
        }
        catch
        {
            return Array.Empty<SessionTabState>();
        }
    }

    public async Task PersistOpenTabsAsync(IEnumerable<SessionTabState> tabs)
    {
        try
        {
            var serialized = JsonSerializer.Serialize(tabs);
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", OpenTabsKey, serialized);
        }
        catch
        {
            // Persistence is best-effort only.
        }
    }

    /// <summary>
    /// Removes the board id first; if that call throws, the tabs key is left in place because the
    /// catch skips the second removal.
    /// </summary>
    public async Task ClearBoardSessionAsync()
    {
        try
        {
            await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", LastActiveBoardIdKey);
            await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", OpenTabsKey);
        }
        catch
        {
            // Persistence is best-effort only.
        }
    }

    public async Task<bool> LoadShowProjectGalleryOnStartupAsync()
    {
        try
        {
            var value = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", ShowProjectGalleryOnStartupKey);
            // Defaults to true when nothing valid is stored; bool.TryParse ignores case, so the
            // "True"/"False" text written by the persist method parses back.
            return bool.TryParse(value, out var enabled) ? enabled : true;
        }
        catch
        {
            return true;
        }
    }

    public async Task PersistShowProjectGalleryOnStartupAsync(bool enabled)
    {
        try
        {
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", ShowProjectGalleryOnStartupKey, enabled.ToString());
        }
        catch
        {
            // Persistence is best-effort only.
        }
    }
}
