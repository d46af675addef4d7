/*
 * Immutable records form a tree of views: a session holds candidate views, and each candidate
 * holds run views. A separate preview record carries a token, prompt, sources and request and
 * minute limits.
 */
using System;
using System.Collections.Generic;

namespace ZalvoTo.Shared.Services;
public sealed record CanvasBusinessPreview(string Token,string Phase,string Goal,string Scope,string Prompt,IReadOnlyList<CanvasBusinessSource> Sources,int MaxRequests,int Minutes,string ModelSummary);
/// <summary>
/// WorkDirectory is not a constructor parameter, so callers set it with an object initializer; when
/// left out, it is an empty string.
/// </summary>
public sealed record CanvasBusinessRunView(Guid RootId,string Phase,string Status,string Output,bool Busy){public string WorkDirectory{get;init;}="";}
public sealed record CanvasBusinessCandidateView(Guid NodeId,CanvasBusinessCandidate Data,bool Edited,IReadOnlyList<CanvasBusinessRunView> Runs);
public sealed record CanvasBusinessSessionView(Guid RootId,string Goal,string Status,bool Busy,bool Imported,IReadOnlyList<CanvasBusinessCandidateView> Candidates);
