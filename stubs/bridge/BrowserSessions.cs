// Stand-in for the local companion program ("the bridge"), which is another product and cannot be
// had here: its browser and web routes, without a browser engine. A page is fetched over http(s)
// (also the bridge's own served files, such as /assets/...) and read from its HTML: title, visible
// text and short refs for headings, links, buttons and inputs. No script on the page runs; a click
// follows a link or submits the button's form, typing records the value for a later submit. There is
// no search engine behind /api/web/search.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

namespace Bridge;

public static class BrowserSessions
{
    private const int MaxBytes = 2_000_000;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static void Map(WebApplication app, string notAvailable)
    {
        var sessions = new ConcurrentDictionary<string, Page>(StringComparer.OrdinalIgnoreCase);
        var current = "";

        app.MapPost("/api/web/search", () => Results.Json(new { success = false, error = notAvailable }, statusCode: StatusCodes.Status503ServiceUnavailable));
        app.MapPost("/api/web/fetch", (JsonElement body) => Guard(async () =>
        {
            var page = await Page.LoadAsync(HttpMethod.Get, Text(body, "url"), null);
            var (content, truncated) = Clip(page.Text, Number(body, "maxChars", 12_000));
            return Results.Json(new { url = page.Url, title = page.Title, source = "bridge-fetch", contentType = page.ContentType, truncated, retrievedAt = page.At, content });
        }));
        app.MapPost("/api/browser/open", (JsonElement body) => Guard(async () =>
        {
            var page = await Page.LoadAsync(HttpMethod.Get, Text(body, "url"), null);
            var id = "browser-" + Guid.NewGuid().ToString("N")[..8];
            sessions[id] = page;
            current = id;
            return Results.Json(new
            {
                sessionId = id, url = page.Url, title = page.Title, contentType = page.ContentType,
                linkCount = page.Count("link"), buttonCount = page.Count("button"), inputCount = page.Count("input"), headingCount = page.Count("heading"),
                openedAt = page.At
            });
        }));
        app.MapPost("/api/browser/snapshot", (JsonElement body) => Session(body, Now((id, page) =>
        {
            var lines = new List<string> { "Page: " + page.Title, "URL: " + page.Url };
            foreach (var (kind, heading) in new[] { ("heading", "Headings:"), ("link", "Links:"), ("button", "Buttons:"), ("input", "Inputs:") })
                if (page.Refs.Any(r => r.Kind == kind))
                    lines.AddRange(["", heading, .. page.Refs.Where(r => r.Kind == kind).Select(r => "- " + page.Line(r))]);
            lines.AddRange(["", "Text:", page.Text]);
            var (snapshot, truncated) = Clip(string.Join('\n', lines), Number(body, "maxChars", 4000));
            return Results.Json(new
            {
                sessionId = id, url = page.Url, title = page.Title, snapshot, truncated,
                linkCount = page.Count("link"), buttonCount = page.Count("button"), inputCount = page.Count("input"), headingCount = page.Count("heading"),
                retrievedAt = page.At
            });
        })));
        app.MapPost("/api/browser/extract", (JsonElement body) => Session(body, Now((id, page) =>
        {
            var scope = Text(body, "scope") is { Length: > 0 } s ? s.Trim().ToLowerInvariant() : "main";
            var kind = scope switch { "headings" => "heading", "links" => "link", "forms" => "input", "cta" => "button", _ => "" };
            var text = kind.Length == 0 ? page.Text : string.Join('\n', page.Refs.Where(r => r.Kind == kind).Select(page.Line));
            var (content, truncated) = Clip(text, Number(body, "maxChars", 6000));
            return Results.Json(new { sessionId = id, url = page.Url, title = page.Title, scope, content, truncated, retrievedAt = page.At });
        })));
        app.MapPost("/api/browser/act", (JsonElement body) => Guard(() => Session(body, async (id, page) =>
        {
            var action = Text(body, "action") is { Length: > 0 } a ? a.Trim().ToLowerInvariant() : "click";
            var refId = Text(body, "refId");
            var target = page.Refs.FirstOrDefault(r => string.Equals(r.Id, refId, StringComparison.OrdinalIgnoreCase));
            IResult Answer(bool success, Page shown, string message) =>
                Results.Json(new { success, sessionId = id, action, refId, url = shown.Url, title = shown.Title, message, retrievedAt = shown.At });

            Page? next = null;
            string message;
            switch (action)
            {
                case "navigate" when Text(body, "url") is { Length: > 0 } url:
                    next = await Page.LoadAsync(HttpMethod.Get, new Uri(new Uri(page.Url), url).ToString(), null);
                    message = "Opened " + next.Url + ".";
                    break;
                case "type" when target?.Kind == "input":
                    page.Values[target.Id] = Text(body, "value") ?? "";
                    return Answer(true, page, $"Typed into {target.Id}.");
                case "click" when target?.Kind == "link":
                    next = await Page.LoadAsync(HttpMethod.Get, target.Href!, null);
                    message = $"Followed {target.Id} to {next.Url}.";
                    break;
                case "click" or "submit" when target is { Kind: "button" or "input" } && target.Element.Closest("form") is IHtmlFormElement form:
                    next = await page.SubmitAsync(form);
                    message = $"Submitted the form of {target.Id} to {next.Url}.";
                    break;
                case "click" when target?.Kind == "button":
                    return Answer(true, page, $"Clicked {target.Id}; it belongs to no form and no script runs here, so the page stays.");
                default:
                    return Answer(false, page, target is null && refId is { Length: > 0 } ? $"No element {refId} on this page." : $"The action '{action}' cannot be done on this element here.");
            }
            sessions[id] = next;
            current = id;
            return Answer(true, next, message);
        })));

        static Func<string, Page, Task<IResult>> Now(Func<string, Page, IResult> work) => (id, page) => Task.FromResult(work(id, page));

        // The session named, else the last one opened or acted on.
        Task<IResult> Session(JsonElement body, Func<string, Page, Task<IResult>> work)
        {
            var id = Text(body, "sessionId") is { Length: > 0 } named ? named : current;
            return sessions.TryGetValue(id, out var page)
                ? work(id, page)
                : Task.FromResult(Results.NotFound(new { success = false, error = "No such browser session." }));
        }
    }

    // A page that cannot be had answers with a failure status, which the clients read as "not available".
    private static async Task<IResult> Guard(Func<Task<IResult>> work)
    {
        try { return await work(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            return Results.Json(new { success = false, error = ex.Message }, statusCode: StatusCodes.Status502BadGateway);
        }
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int Number(JsonElement body, string name, int fallback) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) && n > 0 ? n : fallback;

    private static (string Text, bool Truncated) Clip(string text, int max) =>
        text.Length > max ? (text[..max], true) : (text, false);

    private sealed record Ref(string Id, string Kind, IElement Element, string Label, string? Href);

    private sealed class Page
    {
        private static readonly HashSet<string> Hidden = ["script", "style", "noscript", "template", "svg", "head"];
        private static readonly HashSet<string> Blocks = ["p", "div", "section", "article", "header", "footer", "nav", "main", "aside", "li", "tr", "table", "form", "br", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "pre", "ul", "ol"];

        public required string Url { get; init; }
        public required string Title { get; init; }
        public required string ContentType { get; init; }
        public required string Text { get; init; }
        public List<Ref> Refs { get; } = [];
        public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string At { get; } = DateTimeOffset.UtcNow.ToString("O");

        public int Count(string kind) => Refs.Count(r => r.Kind == kind);

        // "[input-1] Email (email, text, you@example.com, value=...)": an input's name, type and placeholder
        // in brackets, as the app's form filling reads them; a link's target after "->".
        public string Line(Ref r) => $"[{r.Id}] {r.Label}" + (r.Href is { } href ? " -> " + href : "") + (r.Kind != "input" ? "" :
            " (" + string.Join(", ", new[] { r.Element.GetAttribute("name"), r.Element.GetAttribute("type") ?? (r.Element.LocalName == "input" ? "text" : r.Element.LocalName), r.Element.GetAttribute("placeholder"),
                Values.TryGetValue(r.Id, out var typed) ? "value=" + typed : null }.Where(t => !string.IsNullOrWhiteSpace(t))) + ")");

        public static async Task<Page> LoadAsync(HttpMethod method, string? url, HttpContent? content)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                throw new InvalidOperationException("Only absolute http or https addresses can be opened.");
            using var request = new HttpRequestMessage(method, uri) { Content = content };
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // Only the first MaxBytes bytes of the fully read body are decoded, and always as
            // UTF-8, whatever charset the response declares; a browser engine decodes by the
            // declared charset.
            var body = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, MaxBytes));
            var type = response.Content.Headers.ContentType?.MediaType ?? "text/plain";
            var final = response.RequestMessage?.RequestUri ?? uri;
            // A file served without an HTML type (the bridge serves .html assets as bytes) still reads as a page.
            if (!type.Contains("html", StringComparison.OrdinalIgnoreCase) && !body.Contains("<html", StringComparison.OrdinalIgnoreCase) && !body.Contains("<body", StringComparison.OrdinalIgnoreCase))
                return new Page { Url = final.ToString(), Title = final.ToString(), ContentType = type, Text = body.Trim() };

            var document = new HtmlParser().ParseDocument(body);
            var text = new StringBuilder();
            Visible(document.Body, text);
            var page = new Page
            {
                Url = final.ToString(),
                Title = document.Title is { Length: > 0 } t ? t.Trim() : final.Host,
                ContentType = type,
                Text = string.Join('\n', text.ToString().Split('\n').Select(l => string.Join(' ', l.Split(' ', StringSplitOptions.RemoveEmptyEntries))).Where(l => l.Length > 0))
            };
            foreach (var element in document.QuerySelectorAll("h1,h2,h3,h4,h5,h6,a[href],button,input,textarea,select").Where(e => !IsHidden(e)))
            {
                var kind = element.LocalName switch { "a" => "link", "button" => "button", "input" when element.GetAttribute("type") is "submit" or "button" => "button", "input" or "textarea" or "select" => "input", _ => "heading" };
                var href = kind == "link" && Uri.TryCreate(final, element.GetAttribute("href"), out var link) && link.Scheme is "http" or "https" ? link.ToString() : null;
                if (kind == "link" && href is null) continue;
                var label = Squash(kind == "input" ? Labelled(element) is { Length: > 0 } named ? named : "input"
                    : element.TextContent is { Length: > 0 } inner && inner.Trim().Length > 0 ? inner : element.GetAttribute("aria-label") ?? element.GetAttribute("value") ?? "");
                page.Refs.Add(new Ref($"{kind}-{page.Count(kind) + 1}", kind, element, kind == "heading" ? element.LocalName.ToUpperInvariant() + " " + label : label, href));
                if (kind == "input" && element.GetAttribute("value") is { Length: > 0 } value && element.GetAttribute("type") is not ("checkbox" or "radio"))
                    page.Values[page.Refs[^1].Id] = value;
            }
            return page;
        }

        // A form's fields with what was typed into them, sent to its action as the form's method says.
        public Task<Page> SubmitAsync(IHtmlFormElement form)
        {
            var fields = new List<KeyValuePair<string, string>>();
            foreach (var field in form.QuerySelectorAll("input[name],textarea[name],select[name]"))
            {
                // Checkbox and radio fields are sent whether or not they are checked, unlike a
                // browser, which sends only the checked ones.
                if (field.GetAttribute("type") is "submit" or "button" || field.HasAttribute("disabled")) continue;
                // A textarea or select with nothing typed into it sends its value attribute, or an
                // empty string, where a browser sends the textarea's text or the selected option's
                // value.
                var typed = Refs.FirstOrDefault(r => r.Element == field) is { } r && Values.TryGetValue(r.Id, out var v) ? v : field.GetAttribute("value") ?? "";
                fields.Add(new(field.GetAttribute("name")!, typed));
            }
            var action = new Uri(new Uri(Url), form.GetAttribute("action") is { Length: > 0 } a ? a : Url);
            if (string.Equals(form.GetAttribute("method"), "post", StringComparison.OrdinalIgnoreCase))
                return LoadAsync(HttpMethod.Post, action.ToString(), new FormUrlEncodedContent(fields));
            var query = string.Join('&', fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value)));
            return LoadAsync(HttpMethod.Get, new UriBuilder(action) { Query = query }.Uri.ToString(), null);
        }

        /// <summary>
        /// Only a type of hidden, the hidden attribute, the tags listed in Hidden and an inline
        /// display:none count here. Rules from style sheets are not applied, so an element that a
        /// browser engine hides through a class or stylesheet still counts as visible.
        /// </summary>
        private static bool IsHidden(IElement element) =>
            element.GetAttribute("type") == "hidden" ||
            element.GetAncestors().OfType<IElement>().Prepend(element).Any(e => e.HasAttribute("hidden") || Hidden.Contains(e.LocalName) ||
                (e.GetAttribute("style") ?? "").Replace(" ", "").Contains("display:none", StringComparison.OrdinalIgnoreCase));

        private static void Visible(INode? node, StringBuilder text)
        {
            if (node is null) return;
            if (node is IText t) { text.Append(t.Data.Replace('\n', ' ')).Append(' '); return; }
            if (node is not IElement element || IsHidden(element)) return;
            foreach (var child in element.ChildNodes) Visible(child, text);
            if (Blocks.Contains(element.LocalName)) text.Append('\n');
        }

        private static string Labelled(IElement element) =>
            (element.Id is { Length: > 0 } id ? element.Owner?.QuerySelector($"label[for='{id}']")?.TextContent : null)
            ?? element.Closest("label")?.TextContent ?? element.GetAttribute("aria-label") ?? "";

        private static string Squash(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
