/*
 * Validates a JSON packet describing a staged code node, then checks that a staged execution
 * result and its application receipt belong to the request that produced them. Parse rejects
 * oversized, ambiguous or out-of-bounds packets and allows only plain relative paths. Verify
 * matches a result to its request, limits changes to the request's outputs and, for applied
 * results, hands the receipt to VerifyReceipt. TaskStagedReviewedText.Side checks one before or
 * after side of a reviewed text file against an expected hash and size, and turns it into a
 * preview.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ZalvoTo.Shared.Services;
public static class TaskStagedNodePolicy
{
 public const string ModeKey="TaskStagedNodePreviewV1",ReceiptKey="TaskStagedNodeReceiptV1";
 public const string Schema="{\"type\":\"object\",\"properties\":{\"supported\":{\"type\":\"boolean\"},\"summary\":{\"type\":\"string\"},\"inputs\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"outputs\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"code\":{\"type\":\"string\"}},\"required\":[\"supported\",\"summary\",\"inputs\",\"outputs\",\"code\"],\"additionalProperties\":false}";
 public static TaskStagedNodePacket Parse(string text)
 {
  if(text.Length>180_000)throw new global::System.IO.IOException("Staged code response too large.");
  using var doc=JsonDocument.Parse(text);
  // The Web defaults bind property names case-insensitively, so "code" and "Code" would both map
  // to one member; any case-insensitive duplicate is rejected here rather than letting one
  // silently win.
  if(doc.RootElement.ValueKind!=JsonValueKind.Object||doc.RootElement.EnumerateObject().GroupBy(p=>p.Name,StringComparer.OrdinalIgnoreCase).Any(g=>g.Count()!=1))throw new global::System.IO.IOException("Ambiguous staged code packet.");
  // Disallow makes any property outside the packet's members throw during deserialization, and
  // MaxDepth caps nesting at 12.
  var packet=JsonSerializer.Deserialize<TaskStagedNodePacket>(text,new JsonSerializerOptions(JsonSerializerDefaults.Web){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=12})??throw new global::System.IO.IOException("Missing staged packet.");
  // An unsupported packet may have empty code and outputs, but a supported one needs non-empty
  // code and at least one output.
  if(packet.Summary==null||packet.Summary.Length>3000||packet.Code==null||packet.Code.Length>128000||packet.Inputs==null||packet.Outputs==null||packet.Inputs.Length>128||packet.Outputs.Length>128||(packet.Supported&&(packet.Code.Length==0||packet.Outputs.Length==0)))throw new global::System.IO.IOException("Invalid staged packet bounds.");
  // Each path is checked segment by segment: "src/a.cs" passes, "src//a.cs" fails on its empty
  // segment, "src/.git/x" fails on the dot-leading segment, and "C:x" fails on the colon.
  foreach(var p in packet.Inputs.Concat(packet.Outputs))if(string.IsNullOrWhiteSpace(p)||p.Length>220||p.StartsWith('/')||p.Contains('\\')||p.Contains(':')||p.Split('/').Any(s=>s is ""or"."or".."||s.StartsWith('.')))throw new global::System.IO.IOException("Use exact ordinary relative file paths.");
  return packet;
 }
 public static void Verify(TaskStagedNodeRequest q,TaskStagedNodeResult r,bool applied=false)
 {
  // The process must have exited with code 0 inside an AppContainer, with its tree stopped and
  // without cancel or timeout. The review needs 1 to 128 changes and a token of 32 hex digits
  // without hyphens, which is the "N" format.
  if(r.Id!=q.Id||r.CanvasId!=q.CanvasId||r.RootId!=q.RootId||r.StepId!=q.StepId||r.RunId!=q.RunId||r.WorkspaceToken!=q.WorkspaceToken||r.Status!=(applied?"applied":"review-ready")||r.Process is not{ExitCode:0,IsAppContainer:true,ProcessTreeStopped:true,Cancelled:false,TimedOut:false}||r.Review is not{Changes.Length:>0 and <=128}review||!Guid.TryParseExact(review.Token,"N",out _))throw new global::System.IO.IOException("The staged result does not match this Task or has no verified stopped process.");
  // Comparison is ordinal, so "Src/A.cs" counts as out of scope when the outputs list "src/a.cs".
  if(TaskStagedFilePresentation.ReadChanges(review.Changes).Any(change=>!q.Outputs.Contains(change.Path,StringComparer.Ordinal)))throw new global::System.IO.IOException("The staged change is outside the reviewed scope.");
  if(applied)VerifyReceipt(q,r.Receipt,review);
 }
 /// <summary>
 /// GetProperty throws KeyNotFoundException for a missing key, and the getters throw
 /// InvalidOperationException on the wrong value kind; the catch below rewraps these as
 /// IOException.
 /// </summary>
 static void VerifyReceipt(TaskStagedNodeRequest q,JsonElement? value,TaskStagedNodeReview review)
 {
  try
  {
   if(value is not{ValueKind:JsonValueKind.Object}receipt||!receipt.GetProperty("transactionId").TryGetGuid(out var transaction)||transaction==Guid.Empty||receipt.GetProperty("reviewToken").GetString()!=review.Token||!receipt.GetProperty("appliedAt").TryGetDateTimeOffset(out _))throw new global::System.IO.IOException("Missing source application receipt.");
   var owner=receipt.GetProperty("owner");
   if(owner.GetProperty("canvasId").GetString()!=q.CanvasId||owner.GetProperty("taskId").GetString()!=q.RootId||owner.GetProperty("runId").GetString()!=q.RunId||owner.GetProperty("workspaceIdentity").GetString()!=q.WorkspaceToken)throw new global::System.IO.IOException("Source application receipt belongs to another Task.");
   var paths=receipt.GetProperty("paths").EnumerateArray().Select(p=>p.GetString()).ToArray();
   // Counts must match and no two receipt paths may differ only by case; ["a.cs","A.cs"] fails
   // even though ordinal sorting would treat them as distinct.
   if(paths.Length!=review.Changes.Length||paths.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=paths.Length||!paths.Order(StringComparer.Ordinal).SequenceEqual(review.Changes.Select(c=>c.Path).Order(StringComparer.Ordinal)))throw new global::System.IO.IOException("Source application receipt has different files.");
  }catch(Exception exception)when(exception is InvalidOperationException or global::System.Collections.Generic.KeyNotFoundException or FormatException)
  {throw new global::System.IO.IOException("Source application receipt is incomplete.",exception);}
 }
}
public sealed record TaskStagedReviewedOwner(Guid CanvasId,Guid TaskId,Guid RunId,string WorkspaceIdentity);
/// <summary>One exact review-time side for a complete-text file.</summary>
public sealed record TaskStagedReviewedTextSide(string State,int? Bytes,string Hash,string Text);
public sealed record TaskStagedReviewedTextFile(string Basis,TaskStagedReviewedOwner Owner,string ReviewToken,string Path,TaskStagedReviewedTextSide Before,TaskStagedReviewedTextSide After);
/// <summary>Bounded, exact complete-text previews for a staged review.</summary>
public static partial class TaskStagedReviewedText
{
 public const int MaxTextBytes=131_072;
 /// <summary>
 /// No BOM, and throwOnInvalidBytes makes GetByteCount throw EncoderFallbackException on a lone
 /// surrogate.
 /// </summary>
 private static readonly global::System.Text.UTF8Encoding Utf8=new(false,true);
 static TaskStagedFilePreview Side(TaskStagedReviewedTextSide? side,string? hash,int? length,bool absent)
 {
  if(side==null)throw new global::System.IO.IOException("Missing reviewed file side.");
  if(absent)
  {
   // A side marked absent must carry no size, hash or text at all.
   if(side.State!="absent"||side.Bytes!=null||side.Hash!=null||side.Text!=null)throw new global::System.IO.IOException("New file cannot claim previous contents.");
   return new("absent",null);
  }
  // The size must be 0 to 8,388,608 bytes and the hash must equal the expected one
  // case-insensitively; the length is checked only when supplied.
  if(side.Bytes is not(>=0 and <=8_388_608)||side.Hash==null||hash==null||!string.Equals(side.Hash,hash,StringComparison.OrdinalIgnoreCase)||(length.HasValue&&side.Bytes!=length))throw new global::System.IO.IOException("Full content identity or size differs from the review.");
  if(side.State is "complete" or "empty")
  {
   // Text.Length counts UTF-16 units, so it is a cheap bound checked before the exact UTF-8 count.
   if(side.Bytes>MaxTextBytes||side.Text==null||side.Text.Length>MaxTextBytes||side.Text.Contains('\0'))throw new global::System.IO.IOException("Full text is missing or oversized.");
   try
   {
    int bytes=Utf8.GetByteCount(side.Text);
    // State "empty" must go with empty text and "complete" with non-empty text, so Bytes 0
    // labelled "complete" is rejected.
    if(bytes!=side.Bytes||(side.Text.Length==0)!=(side.State=="empty")||!string.Equals(TaskStagedFilePresentation.ContentHash(side.Text),hash,StringComparison.OrdinalIgnoreCase))throw new global::System.IO.IOException("Complete text does not match its reviewed hash.");
   }catch(global::System.Text.EncoderFallbackException)
   {throw new global::System.IO.IOException("Invalid complete text encoding.");}
   return new(side.State,side.Text);}
  // "too-large" needs more than 131,072 bytes and "unavailable" needs 1 to 131,072, so "too-large"
  // with 100,000 bytes fails.
  if(side.Text!=null||(side.State is not("too-large"or"unavailable"))||(side.State=="too-large"&&side.Bytes<=MaxTextBytes)||(side.State=="unavailable"&&side.Bytes is null or <=0 or >MaxTextBytes))throw new global::System.IO.IOException("Invalid complete-text availability state.");
  return new(side.State,null);
 }
}
