using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Moodline;

public sealed partial class SyncService
{
    /// <summary>Records the sender of an announcement (see Announce) as a peer. Our own broadcasts and
    /// anything that is not a Moodline announcement are ignored.</summary>
    void HandleAnnouncement(UdpReceiveResult got)
    {
        string id, name; int port; bool pairing;
        try
        {
            var msg = JsonNode.Parse(got.Buffer);
            if (msg is not JsonObject || (string?)msg["m"] != "moodline" || (int?)msg["v"] != 1) return;
            id = (string?)msg["id"] ?? ""; name = (string?)msg["name"] ?? ""; port = (int?)msg["port"] ?? 0; pairing = (bool?)msg["pairing"] ?? false;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return; }
        if (id.Length == 0 || id == _id || port is <= 0 or > 65535) return;

        var ep = new IPEndPoint(got.RemoteEndPoint.Address, port);
        bool changed;
        lock (_gate)
        {
            if (_peers.TryGetValue(id, out var p))
            {
                changed = p.Name != name || p.Pairing != pairing || !Online(p);
                p.Name = name; p.EndPoint = ep; p.LastSeen = DateTime.UtcNow; p.Pairing = pairing;
            }
            else
            {
                _peers[id] = new Peer { Id = id, Name = name, EndPoint = ep, LastSeen = DateTime.UtcNow, Pairing = pairing };
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
    }
}
