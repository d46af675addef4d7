// Stand-in for the local companion program ("the bridge"), which is another product and cannot be
// had here: the server itself, built from the command-line arguments (--urls, --workspace,
// --origins) by Program.cs, or started in-process by a test.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bridge;

public static class BridgeServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]) && string.IsNullOrWhiteSpace(builder.Configuration["ASPNETCORE_URLS"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5147");

        var workspace = new Workspace(builder.Configuration["workspace"] is { Length: > 0 } folder
            ? folder
            : Path.Combine(Path.GetTempPath(), "bridge-workspace"));
        builder.Services.AddSingleton(workspace);
        builder.Services.AddSingleton<CompanyCoreState>();
        var origins = (builder.Configuration["origins"] ?? "http://127.0.0.1:5116,http://localhost:5116")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod()));

        var app = builder.Build();

        // Browsers that guard local network access ask before a page may reach a loopback address.
        app.Use(async (context, next) =>
        {
            if (HttpMethods.IsOptions(context.Request.Method) &&
                context.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                    return Task.CompletedTask;
                });
            await next();
        });
        app.UseCors();

        // Page credentials: a page on a loopback origin asks once for this token and then sends it as a
        // bearer token. The routes whose clients sign their requests require it; a wrong token is refused
        // on every route.
        var pageToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        string[] signedRoutes = ["/api/company-core", "/api/assets/upload", "/api/auth/session", "/api/auth/oauth-pkce", "/project/change-feed"];
        app.Use(async (context, next) =>
        {
            var authorization = context.Request.Headers.Authorization.ToString();
            var valid = authorization == "Bearer " + pageToken;
            var required = signedRoutes.Any(r => context.Request.Path.StartsWithSegments(r));
            if (!HttpMethods.IsOptions(context.Request.Method) && !valid && (required || authorization.Length > 0))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { success = false, error = "Missing or wrong page token." });
                return;
            }

            await next();
        });
        app.MapGet("/api/auth/page-token", (HttpRequest request) =>
        {
            var origin = request.Headers.Origin.ToString();
            var local = origin.Length == 0 || (Uri.TryCreate(origin, UriKind.Absolute, out var uri) &&
                                               (uri.IsLoopback || uri.Host == "localhost"));
            return local
                ? Results.Json(new { token = pageToken })
                : Results.Json(new { success = false, error = "Page tokens are given to local pages only." }, statusCode: StatusCodes.Status403Forbidden);
        });
        app.Use(async (context, next) =>
        {
            try
            {
                await next();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or FileNotFoundException or DirectoryNotFoundException or IOException or FormatException)
            {
                context.Response.StatusCode = ex switch
                {
                    UnauthorizedAccessException => StatusCodes.Status403Forbidden,
                    FileNotFoundException or DirectoryNotFoundException => StatusCodes.Status404NotFound,
                    FormatException => StatusCodes.Status400BadRequest,
                    _ => StatusCodes.Status409Conflict
                };
                await context.Response.WriteAsJsonAsync(new { success = false, error = ex.Message });
            }
        });

        const string NotAvailable = "not available here: this bridge is a stand-in without Codex or a web search engine";
        string? projectRoot = null;
        var authStore = new ConcurrentDictionary<string, string>();

        // Status. "readiness=auth" is the sign-in storage handshake; any other form is the runtime status.
        app.MapGet("/api/status", (HttpRequest request) => request.Query["readiness"] == "auth"
            ? Results.Json(new { app = "VelleLin", packageName = "@vellelin/cli", status = "ok" })
            : Results.Json(new
            {
                status = "ok",
                app = "VelleLin",
                packageName = "@vellelin/cli",
                workspace = workspace.Root,
                execSource = "unavailable",
                preferredCodexProviderKind = "Unavailable",
                modelCatalogSource = "none",
                modelCatalogError = NotAvailable,
                availableModels = Array.Empty<object>()
            }));

        // Workspace.
        app.MapGet("/api/workspace", () => WorkspaceInfo(workspace.Root));
        app.MapPost("/api/workspace", (PathBody body) => workspace.TrySetRoot(body.Path)
            ? Results.Json(WorkspaceInfo(workspace.Root))
            : Results.BadRequest(new { success = false, error = "The folder does not exist inside the workspace given at start." }));
        // There is no folder dialog here: the answer is the folder asked for when it exists, else the root.
        app.MapPost("/api/workspace/browse", (BrowseBody body) =>
        {
            string path;
            try { path = workspace.Resolve(body.InitialPath); }
            catch (UnauthorizedAccessException) { path = workspace.Root; }
            return new { path = Directory.Exists(path) ? path : workspace.Root };
        });

        // Files.
        app.MapGet("/api/file", (string path) => new { content = File.ReadAllText(workspace.Resolve(path)) });
        app.MapGet("/api/file/bytes", (string path) => new { content = Convert.ToBase64String(File.ReadAllBytes(workspace.Resolve(path))) });
        app.MapPost("/api/file", (ContentBody body) => Write(body.Path, Encoding.UTF8.GetBytes(body.Content ?? "")));
        app.MapPost("/api/file/bytes", (ContentBody body) => Write(body.Path, Convert.FromBase64String(body.Content ?? "")));
        app.MapGet("/api/file/exists", (string path) => new { exists = File.Exists(workspace.Resolve(path)) });
        app.MapDelete("/api/file", (string path) =>
        {
            var full = workspace.Resolve(path);
            if (!File.Exists(full))
                return Results.NotFound(new { success = false, error = "No such file." });
            File.Delete(full);
            workspace.Record(full, "deleted");
            return Results.Ok(new { success = true });
        });
        app.MapPost("/api/file/copy", (CopyBody body) => CopyOrMove(body, move: false));
        app.MapPost("/api/file/move", (CopyBody body) => CopyOrMove(body, move: true));

        // Directories.
        app.MapPost("/api/directory", (PathBody body) =>
        {
            var full = workspace.Resolve(body.Path);
            var existed = Directory.Exists(full);
            Directory.CreateDirectory(full);
            if (!existed)
                workspace.Record(full, "directory-created");
            return new { success = true };
        });
        app.MapGet("/api/directory", (string path) =>
        {
            // A folder that does not exist lists as empty: the board store lists its legacy
            // "boards" folder on every start without asking whether it exists.
            var full = workspace.Resolve(path);
            if (!Directory.Exists(full))
                return Results.Json(Array.Empty<object>());
            return Results.Json(new DirectoryInfo(full).EnumerateFileSystemInfos()
                .OrderBy(i => i.Name, StringComparer.Ordinal)
                .Select(i => new
                {
                    name = i.Name,
                    isDirectory = i is DirectoryInfo,
                    isFile = i is FileInfo,
                    size = i is FileInfo f ? f.Length : 0,
                    modified = i.LastWriteTimeUtc.ToString("O")
                }));
        });
        app.MapGet("/api/directory/exists", (string path) => new { exists = Directory.Exists(workspace.Resolve(path)) });
        app.MapDelete("/api/directory", (string path, bool? recursive) =>
        {
            var full = workspace.Resolve(path);
            if (string.Equals(full, workspace.Root, StringComparison.Ordinal))
                return Results.Json(new { success = false, error = "The workspace root itself is not deleted." }, statusCode: StatusCodes.Status403Forbidden);
            if (!Directory.Exists(full))
                return Results.NotFound(new { success = false, error = "No such folder." });
            Directory.Delete(full, recursive == true);
            workspace.Record(full, "deleted");
            return Results.Ok(new { success = true });
        });

        // Shell commands run in the workspace (or a folder inside it), for a bounded time.
        app.MapPost("/api/shell", async (ShellBody body, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(body.Command))
                return Results.BadRequest(new { success = false, error = "A command is required." });
            var folder = workspace.Resolve(body.WorkingDir);
            if (!Directory.Exists(folder))
                return Results.Json(new { success = false, error = "The working folder does not exist." });
            return Results.Json(await ShellRunner.RunAsync(body.Command, folder, body.TimeoutMs ?? 30_000, ct));
        });

        // Asset upload and serving. Uploads land in .vellelin/assets under a unique name.
        app.MapPost("/api/assets/upload", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
                return Results.BadRequest(new { success = false, error = "A multipart form with a \"file\" part is required." });
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (file is null || file.Length == 0)
                return Results.BadRequest(new { success = false, error = "The \"file\" part is missing or empty." });
            var safeName = string.Concat(Path.GetFileName(file.FileName).Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_'));
            var name = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}"[..23] + "-" + (safeName.Length > 0 ? safeName : "file");
            var full = workspace.Resolve(".vellelin/assets/" + name);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            await using (var target = File.Create(full))
                await file.CopyToAsync(target);
            workspace.Record(full, "created");
            var url = $"{request.Scheme}://{request.Host}/assets/{Uri.EscapeDataString(name)}";
            // No image library here, so an image's own file serves as its thumbnail.
            var isImage = file.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
            return Results.Json(new { success = true, url, relativeUrl = "assets/" + name, thumbnailUrl = isImage ? url : null });
        });
        app.MapGet("/assets/{**path}", (string path) =>
        {
            var full = workspace.Resolve(".vellelin/assets/" + path);
            if (!File.Exists(full))
                full = workspace.Resolve("assets/" + path);
            return File.Exists(full)
                ? Results.File(full, ContentType(full), enableRangeProcessing: true)
                : Results.NotFound();
        });

        // Sign-in storage: the session and the OAuth PKCE verifier are kept in memory as sent.
        foreach (var (route, key) in new[] { ("/api/auth/session", "session"), ("/api/auth/oauth-pkce", "pkce") })
        {
            app.MapGet(route, () => authStore.TryGetValue(key, out var json)
                ? Results.Text(json, "application/json")
                : Results.NotFound());
            app.MapPost(route, async (HttpRequest request) =>
            {
                using var reader = new StreamReader(request.Body, Encoding.UTF8);
                var json = await reader.ReadToEndAsync();
                try { using var _ = JsonDocument.Parse(json); }
                catch (JsonException) { return Results.BadRequest(new { success = false, error = "The body must be JSON." }); }
                authStore[key] = json;
                return Results.Ok(new { success = true });
            });
            app.MapDelete(route, () => authStore.TryRemove(key, out _)
                ? Results.Ok(new { success = true })
                : Results.NotFound());
        }

        // Project index for /code.
        app.MapPost("/api/project/open", (PathBody body) =>
        {
            var full = workspace.Resolve(body.Path);
            if (!Directory.Exists(full))
                return Results.NotFound(new { success = false, error = "No such folder in the workspace." });
            projectRoot = full;
            return Results.Ok(new { success = true, rootPath = full });
        });
        app.MapGet("/api/project/symbols", () => projectRoot is { } root && Directory.Exists(root)
            ? Results.Json(ProjectIndexer.Build(root))
            : Results.NotFound(new { success = false, error = "No project is open." }));
        app.MapPost("/api/project/close", () =>
        {
            projectRoot = null;
            return new { success = true };
        });
        app.MapGet("/project/change-feed", () => new { items = workspace.Feed() });

        // Tool traces are printed.
        app.MapPost("/api/trace", (TraceBody body) =>
        {
            Console.WriteLine($"[trace] {body.ToolName} {body.Stage}: {body.Summary}");
            return new { success = true };
        });

        // Codex runs go to the model server given with --llm, when one is given.
        CodexRuns.Map(app, builder.Configuration["llm"], NotAvailable, workspace);
        // Codex images are drawn by the stand-in itself.
        ImageRuns.Map(app);

        // Browser sessions and page fetches read pages without a browser engine; there is no web search.
        BrowserSessions.Map(app, NotAvailable);

        CompanyCoreRoutes.Map(app);
        RemoteHub.Map(app, workspace);

        Console.WriteLine($"[bridge] workspace: {workspace.Root}");
        return app;

        IResult Write(string? path, byte[] bytes)
        {
            var full = workspace.Resolve(path);
            var existed = File.Exists(full);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // Written beside the target first and then moved over it, so a reader never sees half a file.
            var temporary = full + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, full, overwrite: true);
            workspace.Record(full, existed ? "modified" : "created", ProjectIndexer.CountSymbols(full));
            return Results.Ok(new { success = true });
        }

        IResult CopyOrMove(CopyBody body, bool move)
        {
            var source = workspace.Resolve(body.Source);
            var destination = workspace.Resolve(body.Destination);
            if (!File.Exists(source))
                return Results.NotFound(new { success = false, error = "No such file." });
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (move)
            {
                File.Move(source, destination, overwrite: true);
                workspace.Record(source, "deleted");
            }
            else
            {
                File.Copy(source, destination, overwrite: true);
            }

            workspace.Record(destination, "created", ProjectIndexer.CountSymbols(destination));
            return Results.Ok(new { success = true });
        }

        static object WorkspaceInfo(string root) => new
        {
            rootPath = root,
            dataRootPath = Path.Combine(root, ".vellelin"),
            assetsPath = Path.Combine(root, ".vellelin", "assets"),
            boardsPath = Path.Combine(root, ".vellelin", "boards"),
            aiPath = Path.Combine(root, ".vellelin", ".ai")
        };

        static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            ".pdf" => "application/pdf",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            ".txt" or ".md" => "text/plain; charset=utf-8",
            ".json" => "application/json",
            _ => "application/octet-stream"
        };
    }
}

internal sealed record PathBody(string? Path);
internal sealed record BrowseBody(string? InitialPath);
internal sealed record ContentBody(string? Path, string? Content);
internal sealed record CopyBody(string? Source, string? Destination);
internal sealed record ShellBody(string? Command, string? WorkingDir, int? TimeoutMs);
internal sealed record TraceBody(string? ToolName, string? Stage, string? Summary);
