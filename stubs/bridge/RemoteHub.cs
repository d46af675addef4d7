// Stand-in for the remote hub of the local companion program ("the bridge"): the real hub pairs
// other machines and commands them, which is another product and is not rebuilt here. This plain
// hub belongs to the workspace's own machine. It holds one host target, made at start (a node id
// taken from the workspace folder, a host instance, a lease and a pairing token), keeps its lease
// renewed while the bridge runs and offers this machine's network addresses with the bridge's port
// as its endpoints. The registry's agent sync reports are printed; no remote agent runs here.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Bridge;

public static class RemoteHub
{
    /// <summary>The lease the host target is held for; every status answer renews it.</summary>
    private static readonly TimeSpan Lease = TimeSpan.FromSeconds(30);

    public static void Map(WebApplication app, Workspace workspace)
    {
        var nodeId = "workspace-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(workspace.Root)))[..12];
        var hostInstanceId = Guid.NewGuid().ToString("N");
        var leaseId = Guid.NewGuid().ToString("N");
        var pairToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var activatedAt = DateTimeOffset.UtcNow.ToString("O");

        app.MapGet("/api/remote/hub", (HttpRequest request) =>
        {
            var endpoints = NetworkEndpoints(request.Host.Port ?? (request.IsHttps ? 443 : 80));
            return new
            {
                started = true,
                hostInstanceId,
                pairToken,
                managerPackage = "@vellelin/cli",
                managerVersion = "stand-in",
                hostTargetActive = true,
                hostTargetLeaseId = leaseId,
                hostTargetHostInstanceId = hostInstanceId,
                hostTargetNodeId = nodeId,
                hostTargetActivatedAt = activatedAt,
                hostTargetExpiresAt = DateTimeOffset.UtcNow.Add(Lease).ToString("O"),
                hostTargetEndpoint = endpoints.FirstOrDefault(),
                hostTargetEndpointCandidates = endpoints,
                agentEndpointRouteReason = endpoints.Count == 0 ? "no-network-address" : null
            };
        });

        app.MapPost("/api/remote/agent/sync-report", (SyncReport report) =>
        {
            Console.WriteLine($"[remote] agent sync report: ok={report.Ok} reason={report.Reason} trigger={report.Trigger} " +
                              $"authenticated={report.Authenticated} localHostTargetActive={report.LocalHostTargetActive} " +
                              $"targetActive={report.TargetActive} targetNode={report.TargetNodeId} targetLease={report.TargetLeaseId}");
            return new { success = true };
        });
    }

    /// <summary>"host:port" for each address of this machine that another device could reach (no loopback or link-local).</summary>
    private static List<string> NetworkEndpoints(int port) => NetworkInterface.GetAllNetworkInterfaces()
        .Where(network => network.OperationalStatus == OperationalStatus.Up && network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(network => network.GetIPProperties().UnicastAddresses.Select(unicast => unicast.Address))
        .Where(address => !IPAddress.IsLoopback(address) &&
                          (address.AddressFamily == AddressFamily.InterNetwork && !address.ToString().StartsWith("169.254.", StringComparison.Ordinal) ||
                           address.AddressFamily == AddressFamily.InterNetworkV6 && !address.IsIPv6LinkLocal))
        .Select(address => address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]:{port}" : $"{address}:{port}")
        .Distinct()
        .Take(12)
        .ToList();
}

internal sealed record SyncReport(bool Ok, string? Reason, string? Trigger, bool Authenticated, bool LocalHostTargetActive,
    bool TargetActive, string? TargetNodeId, string? TargetLeaseId);
