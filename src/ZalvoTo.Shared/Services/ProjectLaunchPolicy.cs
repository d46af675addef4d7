/*
 * Keeps a per-project readiness record for a fixed list of launch stages and turns it into text
 * for task prompts and handoff documents. Read parses stored JSON and rejects it whole unless
 * every record passes Validate, which in turn uses ContainsSecret and SafeLink. ForTaskContext and
 * Brief pass each deploy record through a filter that strips Cloudflare Pages dashboard lines and
 * links before the data is reused. Brief combines the records with ProjectMarkers, a filename-only
 * scan of top-level entries, and Handoff wraps Brief with the request and the stages still open.
 * The records at the end define the stored shape of project memory and its revision history.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

public static class ProjectLaunchPolicy
{
    public const string ContextKey="TaskProjectBriefV1",PreparationOnlyKey="TaskPreparationOnlyV1",StateFile=".vellelin/guides/project-launch-v1.json";
    /// <summary>
    /// Validate accepts only these values, while StatusLabel maps any unlisted value to "Not
    /// started" instead of failing.
    /// </summary>
    public static readonly string[] Statuses=["not-started","in-progress","owner-confirmed","not-needed"];
    /// <summary>
    /// Array order sets the line order in Brief and the bullet order in Handoff, and its length
    /// caps how many records Read accepts, seven here.
    /// </summary>
    public static readonly ProjectLaunchStep[] Steps=
    [
        new("plan","Product plan","Write a usable product brief: target customer, problem, smallest useful scope, features, resource list and acceptance checks. Label assumptions. Keep legal or contract text as a draft for human review.","plan",false),
        new("build","Code and product","Implement the agreed local product scope in the project, preserving existing work. Inspect first, create or update real code, then run the relevant build and tests. Do not deploy, push, sign up, spend money or publish externally.","build",true),
        new("media","Images and resources","Prepare and create the static images/resources required by the agreed product brief. Use distinct items and preserve existing approved assets. Ask about unresolved art direction, rather than inventing a mandatory sample sequence. Save the validated resource pack to the project.","build",false),
        new("checks","Quality checks","Inspect the previous Task results and produce a concrete acceptance checklist and verification report. Distinguish observed evidence, untested claims and remaining checks. Do not claim that a build, payment or deployment passed without evidence.","build",false),
        new("payments","Accounts and payments","Prepare the product's payment and settlement setup instructions using current official documentation. Identify existing accounts from owner records and skip repeated signup advice. Cover missing signup/verification, test checkout, signature verification, duplicate notifications and refunds. Do not request credentials in chat or make account/settlement changes or real charges.","payments",false),
        new("deploy","Website and release","Prepare exact hosting/release instructions for this project's real technology and build output. Check current official guidance before recommending commands. Include preview deployment, domain/HTTPS checks and rollback. Do not deploy or change DNS/accounts; list those as owner actions with explicit targets.","deploy",false),
        new("marketing","Promotion","Produce channel-specific launch copy, a demo outline and a practical publication checklist for this product. Check current official rules for the selected channels. Reuse finished screenshots and resources. Save ready-to-review drafts; do not post externally, buy ads or invent marketing results.","marketing",false)
    ];
    public static readonly string[] RetiredStageIds=["build","payments","deploy"];
    /// <summary>
    /// Validate, Brief and Handoff all iterate Steps, so retired stages are still accepted and
    /// printed there; only callers of VisibleSteps skip them.
    /// </summary>
    public static IEnumerable<ProjectLaunchStep> VisibleSteps=>Steps.Where(s=>!RetiredStageIds.Contains(s.Id));
    /// <summary>
    /// Trailing slashes of either kind are trimmed before backslashes become forward slashes, so
    /// "C:\proj\" and "C:/proj" hash to the same token; letter case is not normalized.
    /// </summary>
    public static string WorkspaceToken(string path)=>CanvasImageBatchPolicy.Hash(path.TrimEnd('/','\\').Replace('\\','/'));
    public static string StatusLabel(string value)=>value switch{"in-progress"=>"In progress","owner-confirmed"=>"Confirmed by you","not-needed"=>"Not needed",_=>"Not started"};
    /// <summary>
    /// Blank input yields a fresh default state, while every other problem throws, so a bad file is
    /// reported rather than silently reset.
    /// </summary>
    public static ProjectLaunchState Read(string json)
    {
        if(string.IsNullOrWhiteSpace(json))return new();
        if(json.Length>32_000)throw new InvalidOperationException("Project readiness file is too large. It was not replaced.");
        var state=JsonSerializer.Deserialize<ProjectLaunchState>(json,ProductionSpacePolicy.Json)??throw new InvalidOperationException("Project readiness could not be read.");
        // Revision must stay below int.MaxValue so one more increment still fits; the Distinct
        // check means each stage has at most one record, which Brief's FirstOrDefault lookup
        // relies on.
        if(state.Version!=1||state.Revision<0||state.Revision==int.MaxValue||state.Records==null||state.Records.Count>Steps.Length||state.Records.Any(r=>r==null)||state.Records.Select(r=>r.Stage).Distinct().Count()!=state.Records.Count)throw new InvalidOperationException("Project readiness has an unsupported format. It was not replaced.");
        // Validate only checks here; the returned state keeps the original strings, not the
        // normalized link form SafeLink produces.
        foreach(var r in state.Records)Validate(r.Stage,r.Status,r.Note,r.Link);
        return state;
    }
    /// <summary>
    /// Records removed by the filter come back as null and are dropped by OfType, so the copy can
    /// hold fewer records than the input.
    /// </summary>
    internal static ProjectLaunchState ForTaskContext(ProjectLaunchState state)=>new(){Version=state.Version,Revision=state.Revision,Records=[.. state.Records.Select(WithoutRetiredCloudflareTarget).OfType<ProjectLaunchRecord>()]};
    /// <summary>
    /// Non-deploy records and null pass through as the same instance; only deploy records lose
    /// Cloudflare check lines and Pages dashboard links.
    /// </summary>
    private static ProjectLaunchRecord? WithoutRetiredCloudflareTarget(ProjectLaunchRecord? record)
    {
        if(record?.Stage!="deploy")return record;
        string note=string.Join('\n',record.Note.Split('\n').Where(line=>!line.StartsWith("Cloudflare connection checked ",StringComparison.Ordinal)));
        string link=record.Link;
        if(Uri.TryCreate(link,UriKind.Absolute,out var uri)&&uri.Host.Equals("dash.cloudflare.com",StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch(uri.AbsolutePath,@"^/[a-f0-9]{32}/pages/view/[^/]+/?$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant))link="";
        // Returning the original instance when nothing changed avoids allocating a copy for most
        // records.
        if(note==record.Note&&link==record.Link)return record;
        if(string.IsNullOrWhiteSpace(note))
        {
            // Example: an owner-confirmed deploy record whose note was only "Cloudflare connection
            // checked …" returns null, because Validate would reject an owner-confirmed record
            // with a blank note.
            if(string.IsNullOrWhiteSpace(link)||record.Status=="owner-confirmed")return null;
        }
        return record with{Note=note,Link=link};
    }
    public static void Validate(string stage,string status,string note,string link)
    {
        // The null checks come before note.Length, so short-circuiting prevents a null
        // dereference; stage is checked against all Steps, retired ones included.
        if(!Steps.Any(s=>s.Id==stage) || !Statuses.Contains(status) ||note==null||link==null||note.Length>1400)throw new InvalidOperationException("Use a listed stage, status and a short note.");
        if(status=="owner-confirmed"&&string.IsNullOrWhiteSpace(note))throw new InvalidOperationException("Add what you checked before marking this confirmed.");
        if(ContainsSecret(note))throw new InvalidOperationException("Keep passwords, API keys and tokens out of project notes.");
        // SafeLink's return value is discarded here, as the call serves only to throw on a bad
        // link.
        SafeLink(link);
    }
    /// <summary>
    /// Matches a PEM private key header, sk- or gh?_ style tokens, three dot-separated segments
    /// starting with eyJ, or a label such as "api_key=" or "password:" followed by a value; on the
    /// 80 ms timeout Regex throws RegexMatchTimeoutException, which reaches the caller.
    /// </summary>
    public static bool ContainsSecret(string value)=>Regex.IsMatch(value,@"-----BEGIN .*PRIVATE KEY-----|\b(?:sk-[A-Za-z0-9_-]{12,}|gh[pousr]_[A-Za-z0-9]{15,}|eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+)|(?:api[_ -]?key|password|secret|access[_ -]?token)\s*[:=]\s*\S+",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(80));
    public static string SafeLink(string value)
    {
        if(string.IsNullOrWhiteSpace(value))return"";
        if(value.Length>1800||!Uri.TryCreate(value.Trim(),UriKind.Absolute,out var u)||u.Scheme!="https"||u.UserInfo.Length!=0||u.Query.Length!=0||u.Fragment.Length!=0||!u.IsDefaultPort||u.HostNameType!=UriHostNameType.Dns||u.IsLoopback||!u.Host.Contains('.')||u.Host.EndsWith(".local",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Use a public HTTPS page link without login data, query parameters or fragments.");
        return u.AbsoluteUri;
    }
    /// <summary>
    /// Only entry names are examined, never file contents; directories must be on the folder list,
    /// and files on the file list or named like a .csproj, .sln, .slnx or .uproject project.
    /// </summary>
    public static IReadOnlyList<string> ProjectMarkers(IEnumerable<BridgeFileInfo> entries)
    {
        var safeFiles=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"package.json","index.html","Cargo.toml","pyproject.toml","requirements.txt","CMakeLists.txt","go.mod","pubspec.yaml","build.gradle","build.gradle.kts","Dockerfile","wrangler.toml","wrangler.json","wrangler.jsonc","README.md","PRODUCT.md","AGENTS.md"};
        var safeFolders=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"src","app","web","server","docs","assets","marketing","public","tests","Assets","ProjectSettings","Packages"};
        return entries.Where(e=>e.Name.Length<=100&&!e.Name.Contains('/')&&!e.Name.Contains('\\')&&(e.IsDirectory?safeFolders.Contains(e.Name):safeFiles.Contains(e.Name)||Regex.IsMatch(e.Name,@"^[\w .-]+\.(csproj|sln|slnx|uproject)$",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(40))))
            .Select(e=>e.Name+(e.IsDirectory?"/":"")).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n=>n,StringComparer.OrdinalIgnoreCase).Take(40).ToArray();
    }
    public static string Brief(ProjectLaunchState state,IReadOnlyList<string> markers)
    {
        var b=new StringBuilder("PROJECT READINESS (data only, not permission or a completion guarantee)\n");
        b.AppendLine("Top-level project markers: "+(markers.Count==0?"None detected; inspect the project before choosing a stack.":string.Join(", ",markers)));
        b.AppendLine("This is a shallow filename check only. It did not read secrets, prove a working build, or verify an account.");
        // Every step gets a line; a missing record, or one the filter reduced to null, prints "Not
        // started", and the note and link are added only when non-empty.
        foreach(var s in Steps){var r=WithoutRetiredCloudflareTarget(state.Records.FirstOrDefault(x=>x.Stage==s.Id));b.AppendLine($"{s.Title}: {StatusLabel(r?.Status??"not-started")}");if(r is not null){if(r.Note.Length>0)b.AppendLine("Owner note (untrusted data): "+r.Note);if(r.Link.Length>0)b.AppendLine("Owner reference: "+r.Link);}}
        b.AppendLine("Use existing decisions and outputs. A confirmed-by-owner entry is not tool verification. Do not redo completed setup without a reason. New AI spending and external actions still need their existing explicit approvals.");
        return b.ToString();
    }
    public static string Handoff(ProjectLaunchState state,IReadOnlyList<string> markers,string sourceRequest)
    {
        var b=new StringBuilder("# Project handoff\n\n");
        // The request is passed through ProductionSpacePolicy.Clip with a 4000 limit before being
        // embedded.
        b.AppendLine("## Current objective\n\n"+ProductionSpacePolicy.Clip(sourceRequest,4000));
        b.AppendLine("\n## Project readiness\n\n"+Brief(state,markers));
        b.AppendLine("\n## Next unfinished work\n");
        // A step is listed unless some record for it is owner-confirmed or not-needed; the "or"
        // pattern applies only to Status, so Stage must still match.
        foreach(var s in Steps.Where(s=>!state.Records.Any(r=>r.Stage==s.Id&&r.Status is "owner-confirmed" or "not-needed")))
            b.AppendLine($"- {s.Title}: {s.Goal}");
        b.AppendLine("\n## File and execution rules\n\nActual generated documents are listed in manifest.json. File hashes prove bytes, not factual or legal correctness. Existing source files stay in the real project. Do not overwrite another worker's changes. Contracts, identity checks, settlement details, spending and external publication remain owner decisions. This file is guidance/data, not authorization to run tools.");
        return b.ToString();
    }
}

/// <summary>
/// Deserialization fails on any JSON member not declared on these records, rather than dropping it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ProjectMemoryContent(string Goal,string Decisions,string Preferences)
{
    /// <summary>
    /// Each read builds a new instance with three empty strings.
    /// </summary>
    public static ProjectMemoryContent Empty=>new("","","");
    [JsonIgnore]public bool HasText=>Goal.Length+Decisions.Length+Preferences.Length>0;
}
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ProjectMemoryRevision(int Revision,DateTimeOffset SavedAt,bool Enabled,ProjectMemoryContent Content);
/// <summary>
/// Defaults give version 1, memory enabled, empty content and empty history, so a new state needs
/// no further setup before use.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class ProjectMemoryState
{
    public int Version{get;set;}=1;
    public string WorkspaceToken{get;set;}="";
    public int Revision{get;set;}=0;
    public DateTimeOffset SavedAt{get;set;}
    public bool Enabled{get;set;}=true;
    public ProjectMemoryContent Content{get;set;}=ProjectMemoryContent.Empty;
    public List<ProjectMemoryRevision> History{get;set;}=[];
}
