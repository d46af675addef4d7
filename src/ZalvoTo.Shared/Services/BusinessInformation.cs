/*
 * Stores business information as JSON inside node metadata and checks it before use. Read caps the
 * raw size, deserializes the record and runs Validate. Validate checks field bounds, unique labels
 * and source ids, source references, and the rendered size. Value resolves what a field says, and
 * Missing and Body both build on it. ParseNeed handles a separate information request stored under
 * its own key, and Revision hashes a node's content together with its raw record.
 */
using System.Collections.ObjectModel; using System.Text; using System.Text.Json; using ZalvoTo.Core.Models;
namespace ZalvoTo.Shared.Services; public sealed record CanvasInformationPreview(string Token,Guid ReviewId,Guid InformationId,string Text); public sealed record CanvasInformationSelection(Guid? BoardId,long Epoch,Guid InformationId,Guid ReviewId);
/// <summary>
/// Each key names a separate metadata entry on one node. IsRecord only tests that the record key is
/// present, not that its value parses. Encode uses the same options that Read deserializes with.
/// </summary>
public static class CanvasBusinessInformation{public const string RecordKey="CanvasBusinessInformationV1",NeedKey="CanvasInformationNeedV1",LinkKey="CanvasInformationNodeV1",ReceiptKey="CanvasInformationReceiptV1",FrozenKey="CanvasInformationFrozenV1",LegacyKey="CanvasInformationOwnerClassificationV1";public const int MaxBody=24000;public static readonly JsonSerializerOptions Json=CanvasWorkspaceRevisionPolicy.Json;public const string PlannerGuidance="Canvas is durable business information; Task is a bounded execution round.\n"+"First use the supplied request, selected sources and captured confirmed Canvas information. Do not ask the user to repeat known facts or write a complete questionnaire for all products.\nOrganize available facts yourself. Unknown facts stay unknown; do not invent price, release approval, revenue, budget or permissions.\n"+"For a genuinely missing FACT, use kind human-review with informationRequest { topic, summary, fields }. topic names one reusable subject/product; summary contains only an explicitly provisional digest of the supplied facts; fields is 1–8 short labels for facts THIS branch actually requires. The host creates a real information node on Canvas. The user edits/connects source records there, then explicitly continues with a versioned snapshot. Do not ask for passwords, secrets, authorization or an action approval as information fields.\nFor a real choice/approval use ordinary human-review with informationRequest:null. Never turn an external-action gate into information entry.\nOnly connect descendants that really need those facts. Independent research, preparation or other products must keep running. If a fact is not needed until publication, do not block drafts on it. Existing permission and capability limits still apply.\nDeliver the requested outcome and STOP this round. Propose improvements only from new evidence or a new request; do not loop on plans or manufacture extra work."; public static bool IsRecord(NodeModel n)=>n?.Metadata?.ContainsKey(RecordKey)==true; public static string Encode<T>(T value)=>JsonSerializer.Serialize(value,Json);
 /// <summary>
 /// Returns null when the node, its metadata or the key is absent. A present but malformed entry
 /// throws from ParseNeed instead of returning null.
 /// </summary>
 public static CanvasInformationNeed? Need(NodeModel n){string? r=null;return n?.Metadata?.TryGetValue(NeedKey,out r)==true?ParseNeed(r):null;}
 /// <summary>
 /// Duplicate property names are caught on the parsed document, ignoring case, before
 /// deserializing, so {"topic":..,"Topic":..} fails. Fields must be 1–8 distinct, nonblank,
 /// already-trimmed labels of at most 160 characters; " price" fails because it differs from its
 /// trim.
 /// </summary>
 public static CanvasInformationNeed ParseNeed(string raw){if(raw.Length>12000)throw new InvalidOperationException("The information request is too large.");using JsonDocument doc=JsonDocument.Parse(raw);if(doc.RootElement.ValueKind!=JsonValueKind.Object)throw new InvalidOperationException("The information request must be an object.");var names=doc.RootElement.EnumerateObject().Select(p=>p.Name).ToArray();if(names.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=names.Length)throw new InvalidOperationException("The information request contains duplicate properties.");var value=JsonSerializer.Deserialize<CanvasInformationNeed>(raw,Json)??throw new InvalidOperationException("The information request is missing.");if(string.IsNullOrWhiteSpace(value.Topic)||value.Topic.Length>180||value.Summary is null||value.Summary.Length>6000||value.Fields is null||value.Fields.Length is<1 or>8||value.Fields.Any(f=>string.IsNullOrWhiteSpace(f)||f.Length>160||f!=f.Trim())||value.Fields.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=value.Fields.Length)throw new InvalidOperationException("Use one subject and only the small set of missing facts needed by this work.");return value;}
 /// <summary>
 /// Callers of Read only receive documents that passed Validate. IsRecord has already ensured
 /// Metadata is non-null and holds the key.
 /// </summary>
 public static CanvasInformationDocument Read(NodeModel n){if(!IsRecord(n))throw new InvalidOperationException("This is not a business information record.");string raw=n.Metadata![RecordKey];if(raw.Length>100000)throw new InvalidOperationException("The information record is too large.");var doc=JsonSerializer.Deserialize<CanvasInformationDocument>(raw,Json)??throw new InvalidOperationException("The information record is unreadable.");Validate(doc);return doc;} public static void Validate(CanvasInformationDocument d)
 {
  // An empty SourceId means the field uses its own Text, "*" means all sources, and anything else
  // must parse as a Guid. Labels must be unique ignoring case, and source ids must be unique.
  if (string.IsNullOrWhiteSpace(d.Topic) || d.Topic.Length > 180 || d.Summary is null || d.Summary.Length > 10000 || d.Values is null || d.Values.Length > 32 || d.Sources is null || d.Sources.Length > 12 ||
      d.Values.Any(v => v is null || string.IsNullOrWhiteSpace(v.Label) || v.Label.Length > 160 || v.Text is null || v.Text.Length > 6000 || v.SourceId is null || (v.SourceId.Length>0 && v.SourceId != "*" && !Guid.TryParse(v.SourceId,out _))) ||
      d.Values.Select(v=>v.Label).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=d.Values.Length || d.Sources.Select(s=>s.Id).Distinct().Count()!=d.Sources.Length) throw new InvalidOperationException("The business information record has invalid or duplicate fields.");
  // References are compared against the lowercase hyphenated "D" form, so an uppercase Guid that
  // parsed above still fails here. "*" requires at least one source.
  if(d.Values.Any(v=>v.SourceId!="*" && v.SourceId.Length>0 && !d.Sources.Any(s=>s.Id.ToString("D")==v.SourceId)) || (d.Sources.Length==0 && d.Values.Any(v=>v.SourceId=="*")))
   throw new InvalidOperationException("A field refers to a source that was not selected.");
  // The limit applies to the rendered text including inlined source content. Two "*" fields each
  // embed every source, so a few fields can still exceed 24000.
  if(Body(d).Length>MaxBody) throw new InvalidOperationException("These facts exceed one focused information record. Split them by product or subject; no data was truncated.");
 }
 /// <summary>
 /// Checks run in order: Unknown gives "", then "*" joins each source's title and content, then a
 /// Guid takes that one source's content, else the trimmed Text. Single depends on Validate having
 /// left exactly one match.
 /// </summary>
 public static string Value(CanvasInformationDocument d,CanvasInformationValue v)=>v.Unknown?"":v.SourceId=="*"?string.Join("\n\n",d.Sources.Select(s=>s.Title+"\n"+s.Content)):v.SourceId.Length>0?d.Sources.Single(s=>s.Id.ToString("D")==v.SourceId).Content:v.Text.Trim();
 /// <summary>
 /// Labels match ignoring case. A required label counts as missing when it is absent, marked
 /// Unknown, or resolves to whitespace, for example "*" over blank sources. Results keep the order
 /// and any duplicates of the required list.
 /// </summary>
 public static string[] Missing(CanvasInformationDocument d,IEnumerable<string> required)=>required.Where(label=>{var v=d.Values.FirstOrDefault(v=>string.Equals(v.Label,label,StringComparison.OrdinalIgnoreCase));return v is null||v.Unknown||string.IsNullOrWhiteSpace(Value(d,v));}).ToArray();
 /// <summary>
 /// Unknown fields show a fixed placeholder here rather than Value's empty string. Blank parts are
 /// dropped, so an empty summary leaves no extra gap.
 /// </summary>
 public static string Body(CanvasInformationDocument d){var p=new List<string>{d.Confirmed?"Business information · confirmed by the user (not execution approval)":"Business information · AI draft, not yet confirmed",d.Summary};foreach(var v in d.Values)p.Add("## "+v.Label+"\n"+(v.Unknown?"Not yet known / 미정":Value(d,v)));if(d.Sources.Length>0)p.Add("## Sources\n"+string.Join("\n",d.Sources.Select(s=>$"- {s.Title} [{s.Id:D}]")));return string.Join("\n\n",p.Where(p=>!string.IsNullOrWhiteSpace(p)));}
 /// <summary>
 /// Only Id, Prompt, Response and the raw record string (null when absent) are hashed, so other
 /// metadata entries such as the need or receipt do not affect the result.
 /// </summary>
 public static string Revision(NodeModel n)=>CanvasBusinessPolicy.Hash(Encode(new{n.Id,n.Prompt,n.Response,Record=n.Metadata!.GetValueOrDefault(RecordKey)}));
}
