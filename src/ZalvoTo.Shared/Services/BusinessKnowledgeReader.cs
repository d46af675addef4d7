/*
 * Reads a sectioned knowledge catalog over authenticated HTTP GET and turns its JSON into
 * validated cards, pages and detail cases. CatalogAsync, ItemsAsync and DetailAsync build a route
 * and hand it to ReadAsync. ReadAsync attaches the bearer token, limits time and body size, maps
 * failures to KnowledgeReadException codes, and returns a cloned JSON root with a staleness flag.
 * ParseCard and Text check every field and throw "source-format" on any mismatch, and Message
 * turns an error code into English or Korean text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
namespace ZalvoTo.Shared.Services;public sealed record KnowledgeCase(KnowledgeCard Card,JsonElement Evidence,JsonElement Detail,DateTimeOffset SelectedAt,bool Stale);
public sealed record KnowledgePage(KnowledgeCard[] Items,string NextCursor,string Revision,JsonElement SourceState,bool Stale);
public sealed record KnowledgeReply(JsonElement Data,bool Stale);
/// <summary>
/// Carries a short error code rather than display text; Message maps the code to text, and
/// Retryable tells callers whether trying again makes sense.
/// </summary>
public sealed class KnowledgeReadException(string code,int status=0,bool retryable=false):Exception(code){public string Code{get;}=code;public int Status{get;}=status;public bool Retryable{get;}=retryable;}
public sealed class BusinessKnowledgeReader(HttpClient http,IAuthService auth){
 public const string Gateway="https://r2-auth-proxy.example/knowledge/v1";
 public const int PageSize=40;
 public static readonly string[] Sections=["seeker","pulse","playbook","marketing","ads"];
 /// <summary>
 /// Subscriptions are forwarded to the auth service, which holds the handlers; without an auth
 /// service, subscribing does nothing.
 /// </summary>
 public event EventHandler<AuthResult>? AuthStateChanged{add{if(auth is not null)auth.AuthStateChanged+=value;}remove{if(auth is not null)auth.AuthStateChanged-=value;}}
 /// <summary>
 /// Returns an empty string both when there is no auth service and when the user lookup fails.
 /// </summary>
 public async Task<string> UserIdAsync(){if(auth is null)return "";var user=await auth.GetCurrentUserAsync();return user.Success?user.UserId??"":"";}
 public Task<KnowledgeReply> CatalogAsync(CancellationToken ct){return ReadAsync("/catalog",ct);}
 /// <summary>
 /// Section must be one of Sections before it is placed unescaped in the route; the query is
 /// limited to 200 characters and the cursor to 4096.
 /// </summary>
 public async Task<KnowledgePage> ItemsAsync(string section,string query,string? cursor,CancellationToken ct){if(!Sections.Contains(section)||query.Length>200||(cursor?.Length??0)>4096)throw new KnowledgeReadException("invalid-query");
 var route=$"/items?section={section}&limit={PageSize}";if(query.Length>0)route+="&q="+Uri.EscapeDataString(query);if(!string.IsNullOrEmpty(cursor))route+="&cursor="+Uri.EscapeDataString(cursor);
 // A page lacking any required field, or holding more than PageSize items, is rejected whole
 // rather than returned partially.
 var reply=await ReadAsync(route,ct);var root=reply.Data;if(!root.TryGetProperty("items",out var items)||items.ValueKind!=JsonValueKind.Array||items.GetArrayLength()>PageSize||!root.TryGetProperty("sourceState",out var source)||!root.TryGetProperty("revision",out var rev))throw new KnowledgeReadException("source-format");
 var cards=items.EnumerateArray().Select(ParseCard).ToArray();if(cards.Any(c=>c.Section!=section))throw new KnowledgeReadException("source-format");
 // Text's 12000 limit lets an overlong cursor raise the same error here; 4096 matches the cursor
 // length ItemsAsync accepts back.
 var nextCursor=Text(root,"nextCursor",12000);if(nextCursor.Length>4096)throw new KnowledgeReadException("source-format");
 // An empty cursor becomes null to mark the last page; the revision keeps its raw JSON text,
 // quotes included.
 return new KnowledgePage(cards,nextCursor.Length==0?null:nextCursor,rev.GetRawText(),source.Clone(),reply.Stale);}
 /// <summary>
 /// The body may wrap the item in an "item" property or be the item itself.
 /// </summary>
 public async Task<KnowledgeCase> DetailAsync(KnowledgeCard selected,CancellationToken ct){if(!ValidId(selected.Id))throw new KnowledgeReadException("invalid-query");var reply=await ReadAsync("/items/"+Uri.EscapeDataString(selected.Id),ct);var root=reply.Data;var item=root.TryGetProperty("item",out var nested)?nested:root;var card=ParseCard(item);
 // The returned card must match the selected id and section, and evidence must be present, in any
 // JSON kind.
 if(card.Id!=selected.Id||card.Section!=selected.Section||!item.TryGetProperty("evidence",out _))throw new KnowledgeReadException("source-format");
 return new KnowledgeCase(card,item.GetProperty("evidence").Clone(),item.Clone(),DateTimeOffset.UtcNow,reply.Stale);}
 /// <summary>
 /// The linked source cancels on caller cancellation or after 12 seconds; the catch filter below
 /// tells the two apart.
 /// </summary>
 private async Task<KnowledgeReply> ReadAsync(string route,CancellationToken ct){if(auth is null)throw new KnowledgeReadException("sign-in-required",401);var token=await auth.GetAccessTokenAsync();if(string.IsNullOrWhiteSpace(token))throw new KnowledgeReadException("sign-in-required",401);using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(12));
  using var request=new HttpRequestMessage(HttpMethod.Get,Gateway+route);request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
  // ResponseHeadersRead lets ReadBoundedAsync stop an oversized body before it is fully buffered.
  try{using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);var content=await ReadBoundedAsync(response.Content,timeout.Token);
   // Status picks a default code, retryable only for 5xx. A JSON error object overrides both: its
   // non-empty code wins, and retryable holds only when literally true, so a 503 whose error
   // object lacks "retryable" is not retryable. Unparseable bodies keep the defaults.
   if(!response.IsSuccessStatusCode){var code=response.StatusCode==HttpStatusCode.Unauthorized?"sign-in-required":response.StatusCode==HttpStatusCode.Forbidden?"access-denied":response.StatusCode==HttpStatusCode.NotFound?"item-removed":response.StatusCode==HttpStatusCode.Conflict?"revision-changed":"source-delayed";var retryable=(int)response.StatusCode>=500;try{using var d=JsonDocument.Parse(content);if(d.RootElement.ValueKind==JsonValueKind.Object&&d.RootElement.TryGetProperty("error",out var error)&&error.ValueKind==JsonValueKind.Object){var bodyCode=Text(error,"code",80);if(bodyCode.Length>0)code=bodyCode;retryable=error.TryGetProperty("retryable",out var r)&&r.ValueKind==JsonValueKind.True;}}catch(JsonException){}throw new KnowledgeReadException(code,(int)response.StatusCode,retryable);}
   // Only the media type is compared, so charset parameters pass. Depth beyond 24 raises
   // JsonException, reported below as source-format. The root is cloned because the document is
   // disposed on return.
   if(response.Content.Headers.ContentType?.MediaType!="application/json")throw new KnowledgeReadException("source-format");using var doc=JsonDocument.Parse(content,new JsonDocumentOptions{MaxDepth=24});var stale=response.Headers.TryGetValues("X-Knowledge-Stale",out var values)&&values.Contains("true");return new KnowledgeReply(doc.RootElement.Clone(),stale);}
  catch(OperationCanceledException) when(!ct.IsCancellationRequested){throw new KnowledgeReadException("source-delayed",503,true);}catch(HttpRequestException){throw new KnowledgeReadException("source-delayed",503,true);}catch(JsonException){throw new KnowledgeReadException("source-format",502);}}
 /// <summary>
 /// The limit is 768 KiB. The declared length is checked first, then bytes are counted while
 /// streaming, since the header may be absent.
 /// </summary>
 private static async Task<string> ReadBoundedAsync(HttpContent content,CancellationToken ct){const int limit=786432;if(content.Headers.ContentLength is > limit)throw new KnowledgeReadException("source-format",502);await using var input=await content.ReadAsStreamAsync(ct);using var output=new MemoryStream();var buffer=new byte[8192];int read;while((read=await input.ReadAsync(buffer,ct))>0){if(output.Length+read>limit)throw new KnowledgeReadException("source-format",502);output.Write(buffer,0,read);}return Encoding.UTF8.GetString(output.ToArray());}
 /// <summary>
 /// For example "case-12" passes, while ".x" and "a..b" fail; the length test runs first, so an
 /// empty id never reaches id[0].
 /// </summary>
 public static bool ValidId(string id)=>id.Length is > 0 and <=200 && !id.Contains("..",StringComparison.Ordinal) && char.IsAsciiLetterOrDigit(id[0]) && id.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'.'or':'or'_');
 /// <summary>
 /// The version's raw text becomes the card version, so "3" and 3 count as different versions.
 /// </summary>
 public static KnowledgeCard ParseCard(JsonElement value){if(value.ValueKind!=JsonValueKind.Object||!value.TryGetProperty("version",out var version)||version.ValueKind is not(JsonValueKind.String or JsonValueKind.Number))throw new KnowledgeReadException("source-format");var id=Text(value,"id",200);var section=Text(value,"section",30);var title=Text(value,"title",2000);var summary=Text(value,"summary");
  if(!ValidId(id)||!Sections.Contains(section)||title.Length==0||version.GetRawText().Length>160)throw new KnowledgeReadException("source-format");
  // sourceCount is kept only as a non-negative int32, otherwise null. A card counts as claims-only
  // unless claimsOnly is literally false.
  return new KnowledgeCard(id,version.GetRawText(),section,title,summary,Text(value,"category",300),Text(value,"sourceLabel",500),value.TryGetProperty("sourceCount",out var count)&&count.ValueKind==JsonValueKind.Number&&count.TryGetInt32(out var n)&&n>=0?n:null,Text(value,"updatedAt",80),!value.TryGetProperty("claimsOnly",out var flag)||flag.ValueKind!=JsonValueKind.False);}
 /// <summary>
 /// Non-string values yield their JSON text, so 42 gives "42"; overlong text throws instead of
 /// being truncated.
 /// </summary>
 public static string Text(JsonElement value,string name,int max=12000){if(value.ValueKind!=JsonValueKind.Object||!value.TryGetProperty(name,out var field)||field.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)return"";var text=field.ValueKind==JsonValueKind.String?field.GetString()??"":field.ToString();if(text.Length>max)throw new KnowledgeReadException("source-format");return text;}
 /// <summary>
 /// Unknown codes, source-delayed among them, fall through to the delayed-connection message.
 /// </summary>
 public static string Message(string code,bool ko)=>code switch{"sign-in-required"=>ko?"로그인 후 사례를 볼 수 있습니다.":"Sign in to explore cases.","connection-not-configured"=>ko?"자료 연결을 준비 중입니다.":"Knowledge connection is being prepared.","source-authentication" or "access-denied"=>ko?"자료 연결 설정을 확인 중입니다.":"Knowledge access needs attention.","revision-changed"=>ko?"자료가 갱신됐습니다. 목록을 새로 읽어주세요.":"The collection changed. Refresh the list.","item-removed"=>ko?"이 자료는 더 이상 제공되지 않습니다.":"This case is no longer available.","source-format"=>ko?"자료 형식을 확인 중입니다.":"The source format needs attention.","request-limit"=>ko?"잠시 후 다시 시도해주세요.":"Please try again shortly.",_=>ko?"자료 연결 지연 · 기존 자료는 유지됩니다.":"Connection delayed · existing cases are kept."};
}
