/*
 * Validates a pending staged-change review and turns it into a summary for display. Read checks
 * the pending record against the expected root and its identifiers. It then calls ReadChanges,
 * which validates each change's path, hashes, size and operation and builds before and after
 * previews by checking the supplied text against its SHA-256 hash. When complete files are
 * supplied, they are merged in through TaskStagedReviewedText.Merge. Any IOException or
 * ArgumentException collapses into an invalid, empty summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Valid is false only for the empty result Read returns on failure; Added, Modified and TotalBytes
/// are derived from Files.
/// </summary>
public sealed record TaskStagedFileSummary(
    bool Valid,
    string Title,
    bool Processing,
    TaskStagedFileView[] Files,
    int Added,
    int Modified,
    long TotalBytes);

public static class TaskStagedFilePresentation
{
    /// <summary>
    /// Throws on invalid surrogates instead of substituting, so Preview can reject text that cannot
    /// be encoded; no byte-order mark is emitted.
    /// </summary>
    private static readonly UTF8Encoding Utf8=new(false,true);
    /// <summary>
    /// Accepts exactly 64 hex digits in either case, the length of a SHA-256 hex string.
    /// </summary>
    private static bool Hash(string value)=>value is { Length:64 }&&value.All(c=>c is>='0'and<='9'or>='a'and<='f'or>='A'and<='F');

    /// <summary>
    /// Produces uppercase hex; hash comparisons elsewhere ignore case.
    /// </summary>
    public static string ContentHash(string text) => Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(text)));

    public static bool IsBusinessPath(string value)
    {
        // Rejects rooted paths, backslashes, colons and non-NFC text, so each accepted path is
        // relative and forward-slash separated.
        if (string.IsNullOrWhiteSpace(value)||value.Length>220||!value.IsNormalized(NormalizationForm.FormC)||value.StartsWith('/')||value.Contains('\\')||value.Contains(':'))return false;
        // Empty segments fail, so "a//b" or a trailing slash is rejected; device names such as
        // "con.txt" and key or credential file names are refused in any case.
        foreach(var segment in value.Split('/'))
            if (segment.Length is>100 or 0||segment!=segment.Trim()||segment.StartsWith('.')||segment.EndsWith('.')||segment.Any(c=>char.IsControl(c)||"<>\"|?*".Contains(c))||segment.Equals("tmp",StringComparison.OrdinalIgnoreCase)||segment.Equals("node_modules",StringComparison.OrdinalIgnoreCase)||global::System.Text.RegularExpressions.Regex.IsMatch(segment,"^(con|prn|aux|nul|com[1-9¹²³]|lpt[1-9¹²³])(?:\\.|$)",global::System.Text.RegularExpressions.RegexOptions.IgnoreCase)||global::System.Text.RegularExpressions.Regex.IsMatch(segment,@"^(auth\.json|credentials(?:\..*)?|.*\.(pem|key|pfx|p12|lnk|url))$",global::System.Text.RegularExpressions.RegexOptions.IgnoreCase))return false;
        return true;
    }

    private static TaskStagedFilePreview Preview(string? text,string? hash,int? knownBytes=null)
    {
        // Missing text is not an error; it just yields an "unavailable" preview.
        if(text is null)return new("unavailable",null);
        if(text.Length>2001||text.Contains('\0'))throw new IOException("Invalid text preview.");
        byte[] bytes;
        try{bytes=Utf8.GetBytes(text);}catch(EncoderFallbackException){throw new IOException("Invalid text encoding.");}
        if(string.Equals(Convert.ToHexString(SHA256.HashData(bytes)),hash,StringComparison.OrdinalIgnoreCase))
        {
            if(knownBytes is not null&&knownBytes!=bytes.Length)throw new IOException("File size and preview disagree.");
            return new(text.Length==0?"empty":"complete",text);
        }
        // Text failing the hash passes as a truncated preview only if it ends in an ellipsis and
        // the known size exceeds the bytes before it: 1999 ASCII characters plus "…" passes with
        // Bytes 5000, but fails with Bytes 1999.
        if(text.Length is 2000 or 2001&&text.EndsWith('…')&&(knownBytes is null||knownBytes.Value>Utf8.GetByteCount(text.AsSpan(0,text.Length-1))))
            return new("partial",text);
        throw new IOException("Text does not match its recorded content hash.");
    }

    public static TaskStagedFileView[] ReadChanges(TaskStagedNodeChange[]? changes)
    {
        // Null, empty or more than 128 entries reject the whole list.
        if(changes is not{Length:>0}||changes.Length>128)throw new IOException("Missing or oversized change list.");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files=new List<TaskStagedFileView>();
        long total=0;
        foreach(var change in changes)
        {
            // Paths compare case-insensitively, so "A.txt" and "a.txt" are duplicates; total grows
            // inside the condition, capping the running sum as well as each file.
            if(change is null||!IsBusinessPath(change.Path)||!seen.Add(change.Path)||!Hash(change.AfterHash)||change.Bytes<0||change.Bytes>8_388_608||(total+=change.Bytes)>67_108_864||change.Operation is not("create"or"modify"))
                throw new IOException("Invalid file change.");
            // A create must carry no previous content; a modify needs a valid previous hash that
            // differs from the new one.
            if(change.Operation=="create"&&(change.BeforeHash is not null||change.BeforeText is not null)||change.Operation=="modify"&&(!Hash(change.BeforeHash)||string.Equals(change.BeforeHash,change.AfterHash,StringComparison.OrdinalIgnoreCase)))
                throw new IOException("File operation and previous content disagree.");
            // Before-previews get no size check because a change records only the new byte count.
            var before=change.Operation=="create"?new TaskStagedFilePreview("absent",null):Preview(change.BeforeText,change.BeforeHash);
            var after=Preview(change.AfterText,change.AfterHash,change.Bytes);
            files.Add(new(change.Path,change.Operation,change.Bytes,before,after,false));
        }
        // Rejects pairs like "docs" and "docs/a.md", where one path would be both file and folder.
        if(seen.Any(path=>seen.Any(other=>other.StartsWith(path+"/",StringComparison.OrdinalIgnoreCase))))
            throw new IOException("A file cannot be another result's folder.");
        return files.ToArray();
    }

    public static TaskStagedFileSummary Read(TaskStagedNodePending pending,Guid expectedRoot,TaskStagedNodeRequest?contentRequest=null,TaskStagedReviewedTextFile[]?completeFiles=null)
    {
        try
        {
            // Id must be a hyphenated GUID and Token a 32-digit GUID without hyphens.
            if(pending is null||expectedRoot==Guid.Empty||pending.RootId!=expectedRoot||pending.StepId==Guid.Empty||!Guid.TryParseExact(pending.Id,"D",out _)||!Guid.TryParseExact(pending.Token,"N",out _)||pending.Title is null||pending.Title.Length>240)
                throw new IOException("This review is not current.");
            var files=ReadChanges(pending.Changes);
            // Complete files without their request make the summary invalid.
            if(completeFiles is{Length:>0})files=TaskStagedReviewedText.Merge(pending,contentRequest??throw new IOException("Missing full-content request ownership."),completeFiles,files);
            return new(true,pending.Title,pending.Applying,files,files.Count(f=>f.Operation=="create"),files.Count(f=>f.Operation=="modify"),files.Sum(f=>f.Bytes));
        }
        catch(Exception ex) when(ex is IOException or ArgumentException){return new(false,"",false,Array.Empty<TaskStagedFileView>(),0,0,0);}
    }
}
