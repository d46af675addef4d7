/*
 * Turns a JSON draft that may be incomplete into preview rows. A Utf8JsonReader walks the
 * top-level object, collecting each allowed property's items as cloned elements. It stops quietly
 * where the text runs out, and shape, duplicate and size violations throw JsonException. Node
 * declarations become the base rows. When changes, work or visuals exist, the collected parts are
 * re-serialized and parsed by CanvasWorkspaceRevisionPolicy.Parse, and the resulting rows replace
 * matching node rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public static class CanvasPlanningDraftPolicy
{
    public static CanvasPlanningDraftItem[] Read(
        string text,
        IReadOnlyList<CanvasWorkspaceSource> sources)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<CanvasPlanningDraftItem>();
        if (text.Length > 120000) throw new InvalidOperationException("Draft is too large.");
        var bytes = Encoding.UTF8.GetBytes(text);
        // With isFinalBlock false, Read returns false at the end of unfinished text instead of
        // throwing, which is how a partial draft is tolerated.
        var reader = new Utf8JsonReader(bytes, false, default);
        if (!reader.Read()) return Array.Empty<CanvasPlanningDraftItem>();
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected a Canvas object.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changes = new List<JsonElement>();
        var work = new List<JsonElement>();
        var visuals = new List<JsonElement>();
        var codeProjects = new List<JsonElement>();
        var nodes = new List<JsonElement>();
        var teams = new List<JsonElement>();
        var teamAssignments = new List<JsonElement>();
        JsonElement? attachment = null;
        JsonElement? businessBrief = null;
        var summary = "";
        var complete = false;
        // Set only when the top-level closing brace is read, meaning the whole object arrived;
        // later an empty or failing plan then yields no rows instead of node rows.
        var truncated = false;
        // complete marks that the text ran out inside a value; either flag ends the loop with
        // whatever was collected.
        while (!complete && reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) { truncated = true; break; }
            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("Invalid draft property.");
            var name = reader.GetString();
            if (!(name is "summary" or "nodes" or "teams" or "changes" or "visuals" or "work"
                or "attachment" or "codeProjects" or "businessBrief" or "teamAssignments")
                || !seen.Add(name!))
                throw new JsonException("Unknown or duplicate draft property.");
            // The text ends right after a property name, so reading stops with what was gathered.
            if (!reader.Read()) break;
            if (name == "summary")
            {
                if (reader.TokenType != JsonTokenType.String)
                    throw new JsonException("Invalid summary.");
                summary = reader.GetString()!;
                if (summary.Length > 4000) throw new JsonException("Summary is too large.");
                continue;
            }
            if (name is "attachment" or "businessBrief")
            {
                if (reader.TokenType is not (JsonTokenType.StartObject or JsonTokenType.Null))
                    throw new JsonException("Expected an attachment object or null.");
                // TryParseValue returns false when the value is not yet fully present, so a
                // half-written object ends reading instead of being rejected.
                if (!JsonDocument.TryParseValue(ref reader, out var document)) { complete = true; break; }
                // Clone keeps the element usable after the document is disposed.
                using (document) if (name == "attachment") attachment = document.RootElement.Clone(); else businessBrief = document.RootElement.Clone();
                continue;
            }
            if (reader.TokenType != JsonTokenType.StartArray)
                throw new JsonException("Expected draft array.");
            var target = name == "changes"
                ? changes
                : name == "work"
                    ? work
                    : name == "nodes"
                        ? nodes
                        : name == "codeProjects"
                            ? codeProjects
                            : name == "teams"
                                ? teams
                                : name == "teamAssignments"
                                    ? teamAssignments
                                    : visuals;
            // Limits are nodes 48, teams 36, changes and teamAssignments 24, and work, visuals and
            // codeProjects 12; the check runs after adding, so a 49th node throws.
            var maximum = name == "nodes" ? 48 : name == "teams" ? 36 : name is "changes" or "teamAssignments" ? 24 : 12;
            while (true)
            {
                if (!reader.Read()) { complete = true; break; }
                if (reader.TokenType == JsonTokenType.EndArray) break;
                if (reader.TokenType != JsonTokenType.StartObject)
                    throw new JsonException("Expected a complete item.");
                if (!JsonDocument.TryParseValue(ref reader, out var document))
                {
                    complete = true; break;
                }
                using (document) target.Add(document.RootElement.Clone());
                if (target.Count > maximum) throw new JsonException("Too many draft items.");
            }
        }
        var nodeDeclarations = CanvasNodeAuthoringSkill.Validate(nodes.Select(CanvasNodeAuthoringSkill.ReadDeclaration));
        var nodeRows = CanvasNodeAuthoringSkill.VisibleDrafts(nodeDeclarations, sources);
        // Nodes alone need no plan parsing; a closed object with no changes, work or visuals
        // returns no rows at all.
        if (changes.Count + work.Count + visuals.Count == 0)
            return truncated ? Array.Empty<CanvasPlanningDraftItem>() : nodeRows;
        var json = global::System.Text.Json.JsonSerializer.Serialize(
            new { summary, changes, work, visuals,
                attachment, codeProjects, businessBrief,
                teams, teamAssignments });
        CanvasWorkspacePlan plan;
        try
        {
            plan = CanvasWorkspaceRevisionPolicy.Parse(json, sources);
            // With the object closed and nodes present, the declarations are checked against the
            // parsed plan and the original text is parsed as well.
            if (truncated && seen.Contains("nodes"))
            {
                if (nodeDeclarations.Length == 0) return Array.Empty<CanvasPlanningDraftItem>();
                CanvasNodeAuthoringSkill.ValidateFinal(plan, nodeDeclarations);
                CanvasWorkspaceRevisionPolicy.Parse(text, sources);
            }
        }
        catch (InvalidOperationException)
        {
            // Only InvalidOperationException falls back here: a partial draft keeps its node rows,
            // while a closed one shows nothing.
            return truncated ? Array.Empty<CanvasPlanningDraftItem>() : nodeRows;
        }
        // Changes, work and visuals map to the row kinds artifact, task and presentation, each
        // body clipped to 300 by ProductionSpacePolicy.Clip.
        var durableRows = plan.Changes.Select(c =>
                new CanvasPlanningDraftItem(c.Key, "artifact", c.Title,
                    ProductionSpacePolicy.Clip(c.Content, 300), c.Sources.ToArray(), c.Area))
            .Concat(plan.Work.Select(w =>
                new CanvasPlanningDraftItem(w.Key, "task", w.Title,
                    ProductionSpacePolicy.Clip(w.Instruction, 300), w.Sources.ToArray(), w.Area)))
            .Concat(plan.Visuals.Select(v =>
                new CanvasPlanningDraftItem(v.Key, "presentation", v.Title,
                    ProductionSpacePolicy.Clip(v.Text, 300), v.Sources.ToArray(), "")))
            .ToArray();
        if (!seen.Contains("nodes")) return durableRows;
        // ToDictionary throws ArgumentException if two durable rows share a key under ordinal
        // comparison.
        var bodies = durableRows.ToDictionary(row => row.Key, StringComparer.Ordinal);
        // A node row is replaced by its durable row only when key, kind, title, area and the
        // ordered sources all match; if only the area differs, for example, the node shell is
        // kept.
        return nodeRows.Select(shell =>
            bodies.TryGetValue(shell.Key, out var body) && shell.Kind == body.Kind &&
            shell.Title == body.Title && shell.Area == body.Area &&
            shell.Sources.SequenceEqual(body.Sources)
                ? body : shell).ToArray();
    }
}
