// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the backend's SQL functions that the app calls through Rpc. Of the board snapshot
// saves only the plain one is kept here; the cache-only and compressed forms answer as a backend
// without them does (PGRST202), and the app then falls back to the plain one. The remote fleet
// registry's functions stand in RemoteHostTargetFunctions. Other functions are not part of this
// project and answer an empty body, which callers read as no rows.
using System.Collections;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Exceptions;

namespace Supabase.Backend;

internal static class BoardFunctions
{
    public static string Call(HostedBackend backend, string name, object? parameters, string? accessToken)
    {
        switch (name)
        {
            case "save_board_snapshot_cache_only":
            case "save_board_snapshot_compressed":
                throw new PostgrestException($"Could not find the function public.{name} in the schema cache")
                {
                    StatusCode = 404,
                    Content = new JObject { ["code"] = "PGRST202", ["message"] = $"Could not find the function public.{name}" }.ToString(Newtonsoft.Json.Formatting.None)
                };
            case "save_board_snapshot":
                SaveBoardSnapshot(backend, Arguments(parameters), accessToken);
                return string.Empty;
            case "set_remote_host_target":
            case "clear_remote_host_target":
                return RemoteHostTargetFunctions.Call(backend, name, Arguments(parameters), accessToken);
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Writes the board row of the signed-in owner: each p_ argument fills its column, and the node
    /// array is kept whole in content_json. A board of another user is refused, as row security would.
    /// </summary>
    private static void SaveBoardSnapshot(HostedBackend backend, JObject arguments, string? accessToken)
    {
        var userId = backend.Auth.ValidateAccessToken(accessToken, out _)
            ?? throw new PostgrestException("permission denied for function save_board_snapshot") { StatusCode = 401 };
        var boardId = arguments["p_board_id"]?.ToString();
        var row = new JObject { ["id"] = boardId, ["user_id"] = userId };
        foreach (var (key, value) in arguments)
        {
            if (key is "p_board_id" or "p_nodes" or "p_include_json_mirror" || !key.StartsWith("p_")) continue;
            row[key[2..]] = value;
        }

        row["content_json"] = arguments["p_nodes"]?.ToString(Newtonsoft.Json.Formatting.None) ?? "[]";
        backend.Write("boards", rows =>
        {
            var existing = rows.FirstOrDefault(saved => saved["id"]?.ToString() == boardId);
            if (existing is not null && existing["user_id"]?.ToString() != userId)
            {
                throw new PostgrestException("new row violates row-level security policy for table \"boards\"") { StatusCode = 403 };
            }

            if (existing is not null) rows.Remove(existing);
            rows.Add(row);
            return [row];
        });
    }

    /// <summary>The call's named arguments; values the app builds with System.Text.Json keep their JSON.</summary>
    internal static JObject Arguments(object? parameters)
    {
        var arguments = new JObject();
        if (parameters is not IDictionary dictionary) return parameters is null ? arguments : JObject.FromObject(parameters);
        foreach (DictionaryEntry entry in dictionary)
        {
            arguments[(string)entry.Key] = entry.Value switch
            {
                null => JValue.CreateNull(),
                System.Text.Json.JsonElement element => JToken.Parse(element.GetRawText()),
                var value => JToken.FromObject(value)
            };
        }

        return arguments;
    }
}
