using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Core.Widgets.Data;

public sealed record NetworkPingPayload(string Host, bool Reachable, long? RoundtripMs, string Status);

/// <summary>
/// <c>network.ping</c>: an ICMP echo to <c>params.host</c> every <c>params.intervalSeconds</c>
/// (default 60 s, at least 10 s). The host must be one of the permission's <c>scope.hosts</c>
/// after both are normalised.
/// </summary>
public sealed class NetworkPingDataProvider : IDataProvider
{
    public const string Capability = "network.ping";
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(10);
    private const int TimeoutMilliseconds = 2000;

    public bool Supports(string capability) => capability == Capability;

    /// <summary>
    /// Accepts a DNS name or an IPv4/IPv6 address (brackets allowed), without scheme, port or path.
    /// Names come back lower-case without a trailing dot; addresses in their canonical form.
    /// </summary>
    public static bool TryNormalizeHost(string? host, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }
        var text = host.Trim();
        if (text.Length > 2 && text[0] == '[' && text[^1] == ']')
        {
            text = text[1..^1];
        }
        switch (Uri.CheckHostName(text))
        {
            case UriHostNameType.IPv4 or UriHostNameType.IPv6 when IPAddress.TryParse(text, out var address):
                normalized = address.ToString();
                return true;
            case UriHostNameType.Dns:
                text = text.TrimEnd('.').ToLowerInvariant();
                if (text.Length is 0 or > 253)
                {
                    return false;
                }
                normalized = text;
                return true;
            default:
                return false;
        }
    }

    public ValueTask<IWidgetDataSubscription> SubscribeAsync(
        WidgetDataQuery query,
        WidgetPermission permission,
        CancellationToken cancellationToken)
    {
        DataParameters.RequireSchema(query, Capability);
        if (!TryNormalizeHost(DataParameters.String(query, "host"), out var host))
        {
            throw new ArgumentException("params.host must be a host name or an IP address.", nameof(query));
        }
        var allowed = DataParameters.Hosts(permission)
            .Any(entry => TryNormalizeHost(entry, out var scoped) && scoped == host);
        if (!allowed)
        {
            throw new UnauthorizedAccessException($"{host} is not listed in the network.ping scope.");
        }
        var interval = DataParameters.Interval(query, DefaultInterval, MinInterval);
        return ValueTask.FromResult<IWidgetDataSubscription>(
            new PolledDataSubscription(token => PingAsync(host, token), interval, "network.ping-failed"));
    }

    private static async Task<WidgetSnapshot> PingAsync(string host, CancellationToken cancellationToken)
    {
        using var ping = new Ping();
        NetworkPingPayload payload;
        try
        {
            var reply = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(TimeoutMilliseconds), cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var reachable = reply.Status == IPStatus.Success;
            payload = new NetworkPingPayload(host, reachable, reachable ? reply.RoundtripTime : null,
                JsonNamingPolicy.CamelCase.ConvertName(reply.Status.ToString()));
        }
        catch (PingException exception) when (exception.InnerException is SocketException)
        {
            // The name did not resolve; that is an answer, not a failure of the provider.
            payload = new NetworkPingPayload(host, false, null, "unresolved");
        }
        return WidgetSnapshot.Ready(payload, DateTimeOffset.UtcNow);
    }
}
