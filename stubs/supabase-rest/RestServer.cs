// Stand-in for the REST endpoint of the app's Supabase project (the hosted project cannot be had
// here): the server, built from the command-line arguments (--urls, --origins) by Program.cs, or
// started in-process by a test. It answers POST /rest/v1/email_leads as PostgREST does: every
// request must carry the project key (apikey), a row with a column the table lacks is refused with
// 400, a row without an email with 400, an email already on the product's list with 409; an
// accepted insert answers 201, with the rows written when the request prefers return=representation.
using System.Text.Json.Nodes;

namespace SupabaseRest;

public static class RestServer
{
    private static readonly string[] Columns =
        ["email", "product_key", "source_path", "intent", "locale", "referrer", "user_agent", "consent_marketing", "metadata"];

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]) && string.IsNullOrWhiteSpace(builder.Configuration["ASPNETCORE_URLS"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5480");
        var origins = (builder.Configuration["origins"] ?? "http://127.0.0.1:5116,http://localhost:5116")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod()));

        var app = builder.Build();
        app.UseCors();
        app.Use(async (context, next) =>
        {
            if (!HttpMethods.IsOptions(context.Request.Method) &&
                string.IsNullOrWhiteSpace(context.Request.Headers["apikey"]) && string.IsNullOrWhiteSpace(context.Request.Query["apikey"]))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { message = "No API key found in request", hint = "No `apikey` request header or url param was found." });
                return;
            }

            await next();
        });

        var leads = new List<JsonObject>();
        app.MapPost("/rest/v1/email_leads", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var rows = body is JsonArray array ? array.OfType<JsonObject>().ToList() : body is JsonObject one ? [one] : [];
            foreach (var row in rows)
            {
                if (row.Select(c => c.Key).FirstOrDefault(c => !Columns.Contains(c)) is { } unknown)
                    return Error(400, "PGRST204", $"Could not find the '{unknown}' column of 'email_leads' in the schema cache");
                if (string.IsNullOrWhiteSpace((string?)row["email"]))
                    return Error(400, "23502", "null value in column \"email\" of relation \"email_leads\" violates not-null constraint");
            }

            var written = new JsonArray();
            lock (leads)
            {
                foreach (var row in rows)
                {
                    var email = ((string)row["email"]!).ToLowerInvariant();
                    var product = (string?)row["product_key"] ?? "vellelin";
                    if (leads.Any(l => (string?)l["email"] == email && (string?)l["product_key"] == product))
                        return Error(409, "23505", "duplicate key value violates unique constraint \"email_leads_email_product_key_key\"",
                            $"Key (email, product_key)=({email}, {product}) already exists.");
                }

                foreach (var row in rows)
                {
                    var lead = (JsonObject)row.DeepClone();
                    lead["id"] = Guid.NewGuid().ToString();
                    lead["email"] = ((string)row["email"]!).ToLowerInvariant();
                    lead["product_key"] = (string?)row["product_key"] ?? "vellelin";
                    lead["created_at"] = DateTimeOffset.UtcNow.ToString("O");
                    leads.Add(lead);
                    written.Add(lead.DeepClone());
                }
            }

            return request.Headers["Prefer"].ToString().Contains("return=representation")
                ? Results.Json(written, statusCode: StatusCodes.Status201Created)
                : Results.StatusCode(StatusCodes.Status201Created);
        });

        return app;
    }

    private static IResult Error(int status, string code, string message, string? details = null) =>
        Results.Json(new { code, message, details, hint = (string?)null }, statusCode: status);
}
