// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the remote fleet registry's SQL functions. Each account has one row in
// remote_host_targets, written only for the signed-in owner: set_remote_host_target publishes a
// host's target into it and clear_remote_host_target marks it inactive. Both answer one
// {ok, reason} row; a row they change reaches the realtime channels as every write does.
using System.Globalization;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Exceptions;

namespace Supabase.Backend;

internal static class RemoteHostTargetFunctions
{
    private const string Table = "remote_host_targets";

    public static string Call(HostedBackend backend, string name, JObject arguments, string? accessToken)
    {
        var userId = backend.Auth.ValidateAccessToken(accessToken, out _) ?? throw new PostgrestException("not-an-authenticated-user")
        {
            StatusCode = 401,
            Content = new JObject { ["code"] = "PGRST301", ["message"] = "not-an-authenticated-user" }.ToString(Newtonsoft.Json.Formatting.None)
        };
        var now = DateTime.UtcNow;
        var (ok, reason) = (true, string.Empty);
        backend.Write(Table, rows =>
        {
            var row = rows.FirstOrDefault(saved => RowMapper.TextEquals(saved["user_id"], userId));
            (ok, reason, var changed) = name == "set_remote_host_target"
                ? Publish(rows, row, userId, arguments, now)
                : Clear(row, arguments, now);
            return changed is null ? [] : [changed];
        });
        return new JArray(new JObject { ["ok"] = ok, ["reason"] = reason }).ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// Writes the owner's row from the p_ arguments. Another host's live target is kept unless the
    /// caller takes it over.
    /// </summary>
    private static (bool, string, JObject?) Publish(List<JObject> rows, JObject? row, string userId, JObject arguments, DateTime now)
    {
        var otherHost = row is not null && IsLive(row, now) && !IsSameHost(row, arguments);
        if (otherHost && arguments["p_takeover"]?.Value<bool>() != true)
            return (false, "host-target-taken", null);

        var written = new JObject { ["user_id"] = userId, ["active"] = true, ["updated_at"] = now };
        foreach (var (key, value) in arguments)
        {
            if (key is not "p_takeover" && key.StartsWith("p_", StringComparison.Ordinal)) written[key[2..]] = value;
        }

        if (row is not null) rows.Remove(row);
        rows.Add(written);
        return (true, otherHost ? "host-target-taken-over" : "host-target-published", written);
    }

    /// <summary>
    /// Marks the owner's row inactive when it is still this host's: the same lease and host instance,
    /// or, forced, the same node.
    /// </summary>
    private static (bool, string, JObject?) Clear(JObject? row, JObject arguments, DateTime now)
    {
        if (row is null)
            return (true, "no-host-target", null);

        var force = arguments["p_force"]?.Value<bool>() == true;
        var held = force
            ? RowMapper.TextEquals(row["node_id"], arguments["p_node_id"]?.ToString())
            : IsSameHost(row, arguments);
        if (!held)
            return (false, "host-target-changed", null);

        row["active"] = false;
        row["updated_at"] = now;
        return (true, "host-target-cleared", row);
    }

    private static bool IsSameHost(JObject row, JObject arguments)
        => RowMapper.TextEquals(row["lease_id"], arguments["p_lease_id"]?.ToString()) &&
           RowMapper.TextEquals(row["host_instance_id"], arguments["p_host_instance_id"]?.ToString());

    private static bool IsLive(JObject row, DateTime now)
        => row["active"]?.Value<bool>() == true &&
           (!DateTime.TryParse(RowMapper.Text(row["expires_at"]), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var expires) ||
            expires > now);
}
