/*
 * Immutable records carrying a site preview's HTML, images, entry path and command result, plus
 * the scope, limits, ids, token and expiry of an auto-repair preview.
 */
using System.Security.Cryptography;

namespace ZalvoTo.Shared.Services;
public sealed record TaskSitePreview(string Html, IReadOnlyDictionary<string, string> Images, string EntryPath, bool CommandsPassed);
public sealed record TaskBrowserAutoRepairNativeScope(string TargetRootId, string TargetDirectory, int MaxRequests, int Minutes);
public sealed record TaskPrototypeAutoRepairPreview(string Token, Guid SourceRootId, Guid CandidateId, Guid TargetRootId,
    string TargetDirectory, int MaxRequests, int Minutes, DateTimeOffset ExpiresAt);
