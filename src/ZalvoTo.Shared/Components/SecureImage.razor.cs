/*
 * Fetches an image for a storage path and renders it inline as a base64 data URL, showing a
 * spinner while loading and a warning icon with the error as a tooltip on failure. OnInitialized
 * looks up the optional auth and storage services. OnParametersSetAsync reloads whenever FilePath
 * changes, taking the URL from CdnBase, then the storage service, then the raw path.
 * ShouldAttachAuthorizationHeader decides whether the request carries a bearer token, and
 * BuildRenderTree draws from the fields the load sets.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Component that loads storage images over HTTP and displays them as data URLs.
/// Attaches authentication where it is needed.
/// </summary>
public class SecureImage : ComponentBase
{
    [Parameter] public string FilePath { get; set; } = "";
    [Parameter] public string Class { get; set; } = "";
    [Parameter] public string Alt { get; set; } = "";
    [Parameter] public string Style { get; set; } = "";
    /// <summary>
    /// CDN base URL. When set, image URLs are built from it instead of being
    /// resolved through the storage service.
    /// </summary>
    [Parameter] public string? CdnBase { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;

    private string? _imageDataUrl;
    private bool _loading = true;
    private string? _errorMessage;
    /// <summary>
    /// Holds the FilePath of the last load, so a rerender with the same path does not fetch again.
    /// </summary>
    private string? _lastFilePath;
    private IAuthService? _authService;
    private IStorageService? _storageService;

    /// <summary>
    /// Loading takes priority over the image, and the image over the error; when all three are
    /// unset, as after an empty FilePath, nothing is rendered.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (_loading)
        {
            __builder.AddMarkupContent(0, "<div class=\"secure-image-loading\"><div class=\"spinner\"></div></div>");
        }
        else if (!string.IsNullOrEmpty(_imageDataUrl))
        {
            __builder.OpenElement(1, "img");
            __builder.AddAttribute(2, "src", _imageDataUrl);
            __builder.AddAttribute(3, "class", Class);
            __builder.AddAttribute(4, "alt", Alt);
            __builder.AddAttribute(5, "style", Style);
            __builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(_errorMessage))
        {
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "secure-image-error");
            __builder.AddAttribute(8, "title", _errorMessage);
            __builder.AddMarkupContent(9, "<span>\u26A0\uFE0F</span>");
            __builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        // GetService returns null for unregistered services, so both are optional and are
        // null-checked before use.
        _authService = Services.GetService<IAuthService>();
        _storageService = Services.GetService<IStorageService>();
    }

    // Use OnParametersSetAsync instead of OnInitializedAsync because:
    // - OnInitializedAsync only runs once when component is created
    // - OnParametersSetAsync runs whenever parameters change (like FilePath)
    protected override async Task OnParametersSetAsync()
    {
        // Only a changed FilePath starts a load. On first render _lastFilePath is null, so even an
        // empty FilePath passes and clears the state below.
        if (FilePath == _lastFilePath) return;
        _lastFilePath = FilePath;

        if (string.IsNullOrEmpty(FilePath))
        {
            _loading = false;
            _imageDataUrl = null;
            _errorMessage = null;
            return;
        }

        _loading = true;
        _errorMessage = null;
        _imageDataUrl = null;
        // Renders the spinner before the awaits below, which may take a while.
        StateHasChanged();

        try
        {
            string resolvedUrl;

            if (!string.IsNullOrEmpty(CdnBase))
            {
                // Trimming both sides joins with exactly one slash: a base ending in '/' plus
                // FilePath '/img/a.png' gives base + '/img/a.png'.
                resolvedUrl = CdnBase.TrimEnd('/') + "/" + FilePath.TrimStart('/');
            }
            else if (_storageService != null)
            {
                resolvedUrl = await _storageService.ResolveFileUrlAsync(FilePath);
            }
            else
            {
                resolvedUrl = FilePath;
            }

            var request = new HttpRequestMessage(HttpMethod.Get, resolvedUrl);

            if (_authService != null && ShouldAttachAuthorizationHeader(resolvedUrl))
            {
                var token = await _authService.GetAccessTokenAsync();
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var response = await Http.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var bytes = await response.Content.ReadAsByteArrayAsync();
                // Falls back to image/png when the response has no Content-Type.
                var contentType = response.Content.Headers.ContentType?.MediaType ?? "image/png";
                _imageDataUrl = $"data:{contentType};base64,{Convert.ToBase64String(bytes)}";
            }
            else
            {
                _errorMessage = $"Failed to load image: {response.StatusCode}";
                Console.WriteLine($"[SecureImage] {_errorMessage} - {FilePath}");
            }
        }
        catch (Exception ex)
        {
            _errorMessage = $"Error loading image: {ex.Message}";
            Console.WriteLine($"[SecureImage] {_errorMessage}");
        }
        finally
        {
            // Runs on success, HTTP failure and exception alike, so the spinner is always replaced
            // by the image or the error.
            _loading = false;
            StateHasChanged();
        }
    }

    private static bool ShouldAttachAuthorizationHeader(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        // A leading single slash marks a same-site path; '//' starts a protocol-relative URL and
        // is excluded.
        var rootRelative = url.StartsWith('/') && !url.StartsWith("//");
        // Other absolute URLs get no token. The rootRelative check keeps a '/path' from counting
        // here on platforms that parse it as an absolute file URI.
        if (!rootRelative && Uri.TryCreate(url, UriKind.Absolute, out _))
            return false;

        // Skips the header when the URL already carries its own credentials in the query, such as
        // an X-Amz- signature or a token= parameter.
        return !url.Contains("X-Amz-", StringComparison.OrdinalIgnoreCase)
            && !url.Contains("token=", StringComparison.OrdinalIgnoreCase);
    }
}
