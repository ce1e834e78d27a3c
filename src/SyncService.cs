/*
 * Discovers peers by UDP broadcast and runs one TCP listener that handles both pairing and sync
 * conversations. Start binds the sockets and launches three background loops (announce, UDP
 * receive, TCP accept); they run until _stop is cancelled, and readers of the peer table copy it
 * under _gate. Pairing runs a P-256 ECDH exchange that is mixed with a six-digit code through
 * HKDF, then confirmed with HMAC tags and a responder commitment; the resulting key goes through
 * SavePairs after DPAPI protection. Syncing derives a per-session key from the stored pair key and
 * two fresh nonces, then swaps gzipped JSON snapshots sealed with AES-GCM inside length-prefixed
 * frames. Database work is routed through the _onDb callback, and _busy keeps each instance to one
 * sync at a time.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Moodline;

/// <summary>Finds other Moodline installs on the local network and keeps their libraries level.
/// Same Wi-Fi and the firewall rule Windows adds on first listen are the whole setup: no account.</summary>
public sealed partial class SyncService : IDisposable
{
    public const int DefaultDiscoveryPort = 47811;
    public const int DefaultSyncPort = 47812;
    /// <summary>
    /// Caps any frame length read from the wire at 64 MiB, so a bad length prefix cannot force a
    /// huge allocation; ReadPlain further limits handshake frames to 64 KiB.
    /// </summary>
    const int MaxFrame = 64 * 1024 * 1024;

    /// <summary>
    /// Every DbExport and DbMerge call is handed to this callback, which runs the function and
    /// returns its result as object; callers cast it back to Snapshot or MergeResult.
    /// </summary>
    readonly Func<Func<object?>, Task<object?>> _onDb;
    readonly string _id;
    readonly int _discoveryPort, _syncPort;

    // discovery (UDP broadcast)
    UdpClient? _udp;
    TcpListener? _tcp;
    /// <summary>
    /// The port the listener really got, which differs from _syncPort when Start falls back to port
    /// 0; announcements advertise this value, not the configured one.
    /// </summary>
    int _actualSyncPort;
    readonly Dictionary<string, Peer> _peers = [];
    readonly object _gate = new();
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// SyncWith waits up to 30 s for it, while ServeSync waits only 10 s and then answers "busy"
    /// instead of blocking the other side.
    /// </summary>
    readonly SemaphoreSlim _busy = new(1, 1);   // one sync on either side at a time

    // pairing (the user-facing trust step)
    string? _code; DateTime _codeUntil; int _codeFailures;

    /// <summary>Pair database plumbing.</summary>
    public Func<List<Pair>> LoadPairs { get; set; } = () => [];
    /// <summary>
    /// These defaults do nothing or return empty objects, so pairs and merges only persist once the
    /// host assigns real delegates.
    /// </summary>
    public Action<List<Pair>> SavePairs { get; set; } = _ => { };
    public Func<Snapshot> DbExport { get; set; } = () => new Snapshot();
    public Func<Snapshot, MergeResult> DbMerge { get; set; } = _ => new MergeResult();

    /// <summary>Raised after a sync finishes, with the other device's name and the merge result.</summary>
    public event Action<string, MergeResult>? Synced;

    public SyncService(string deviceId, string name, Func<Func<object?>, Task<object?>> onDb,
        int discoveryPort = DefaultDiscoveryPort, int syncPort = DefaultSyncPort)
    { _id = deviceId; Name = name; _onDb = onDb; _discoveryPort = discoveryPort; _syncPort = syncPort; }

    /// <summary>
    /// CurrentUser scope means a stored pair key can only be unprotected under the same Windows
    /// user account; Unprotect reverses the base64 and DPAPI steps.
    /// </summary>
    static string Protect(byte[] key) => Convert.ToBase64String(ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
    static byte[] Unprotect(string s) => ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser);

    public string Name { get; set; }
    public bool Running { get; private set; }
    public event Action? Changed;     // peers or pairing state changed; MainWindow re-renders

    /// <summary>
    /// Calling Start again while Running returns at once, so sockets are never bound twice.
    /// </summary>
    public void Start()
    {
        if (Running) return;
        _udp = new UdpClient(AddressFamily.InterNetwork);
        // ReuseAddress is set before Bind because the option only affects binds made after it.
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, _discoveryPort));
        _udp.EnableBroadcast = true;
        try { _tcp = new TcpListener(IPAddress.Any, _syncPort); _tcp.Start(); }
        catch (SocketException) { _tcp = new TcpListener(IPAddress.Any, 0); _tcp.Start(); }   // port taken: any free one
        // Read after Start so the port is known even when the OS chose it in the fallback, for
        // example a listener on 0 reports the real assigned port here.
        _actualSyncPort = ((IPEndPoint)_tcp.LocalEndpoint).Port;
        Running = true;
        // The loops are fire-and-forget; each one ends on its own when _stop is cancelled or its
        // socket is closed.
        _ = Task.Run(ListenUdp);
        _ = Task.Run(ListenTcp);
        _ = Task.Run(Announce);
        Log.Write($"Sync on: discovery {_discoveryPort}, sync {_actualSyncPort}");
    }

    public int SyncPort => _actualSyncPort;

    /// <summary>
    /// Cancelling first lets the loops see the stop; disposing the UDP socket and stopping the
    /// listener break any pending receive or accept, whose catch blocks then end the loops.
    /// </summary>
    public void Dispose()
    { _stop.Cancel(); Running = false; try { _udp?.Dispose(); } catch { } try { _tcp?.Stop(); } catch { } }

    async Task Announce()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // The pairing flag tells listeners which devices are showing a code; PairWith only
                // tries peers announcing it.
                var msg = JsonSerializer.Serialize(new { m = "moodline", v = 1, id = _id, name = Name, port = _actualSyncPort, pairing = PairingOpen });
                var bytes = System.Text.Encoding.UTF8.GetBytes(msg);
                await _udp!.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Broadcast, _discoveryPort));
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
            // Announces every 1.5 s while a code is shown and every 5 s otherwise, so with
            // Online's 20 s window a peer stays listed through about three missed 5 s broadcasts.
            try { await Task.Delay(PairingOpen ? 1500 : 5000, _stop.Token); } catch (OperationCanceledException) { break; }
        }
    }

    async Task ListenUdp()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult got;
            // Any receive failure, including cancellation or a disposed socket, ends the loop
            // rather than retrying.
            try { got = await _udp!.ReceiveAsync(_stop.Token); }
            catch { break; }
            HandleAnnouncement(got);
        }
    }

    /// <summary>UI: the peers last heard from.</summary>
    public List<Peer> Peers() { lock (_gate) return _peers.Values.Select(p => new Peer { Id = p.Id, Name = p.Name, EndPoint = p.EndPoint, LastSeen = p.LastSeen, Pairing = p.Pairing }).ToList(); }
    /// <summary>
    /// A peer counts as online if heard within 20 s: last seen 19 s ago is online, 21 s ago is not.
    /// </summary>
    public static bool Online(Peer p) => DateTime.UtcNow - p.LastSeen < TimeSpan.FromSeconds(20);

    /// <summary>
    /// Peers hands out fresh copies of these, so UI code changing one does not touch the shared
    /// table.
    /// </summary>
    public sealed class Peer
    {
        public string Id { get; init; } = "";
        public string Name { get; set; } = "";
        public IPEndPoint? EndPoint { get; set; }
        public DateTime LastSeen { get; set; }
        public bool Pairing { get; set; }
    }

    // ---------------- pairing: six digits, compared before trust ----------------

    public bool PairingOpen => _code != null && DateTime.UtcNow < _codeUntil;
    public string? Code => PairingOpen ? _code : null;
    public DateTime CodeUntil => _codeUntil;

    /// <summary>Start listening for a pairing attempt. The code is the only thing that authenticates the device.</summary>
    public string OpenPairing()
    {
        // GetInt32(0, 1000000) yields 0 to 999999, and D6 pads with leading zeros, e.g. 4217
        // becomes "004217".
        _code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
        // After two minutes PairingOpen turns false even though _code is still set.
        _codeUntil = DateTime.UtcNow.AddMinutes(2);
        // Each new code gets a fresh allowance of three attempts in ServePair.
        _codeFailures = 0;
        Changed?.Invoke();
        return _code;
    }

    public void ClosePairing() { _code = null; Changed?.Invoke(); }

    public sealed class Pair
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Key { get; set; } = "";   // Key is DPAPI'd
        public string? LastSync { get; set; }
        public string? LastResult { get; set; }
    }

    /// <summary>Pair with the device showing this code. Both sides mix their private key with the other
    /// one's public key and the code through HKDF; if the two derive different keys, the confirmation
    /// fails and nothing is stored. That is why the code stops a device at the door: it never reveals
    /// the key, it only lets two devices prove in person that they are holding the same one.</summary>
    public async Task<(string Id, string Name)> PairWith(string code, IPEndPoint? at = null)
    {
        // Non-digits are stripped first, so "123 456" and "123-456" both become "123456".
        code = new(code.Where(char.IsDigit).ToArray());
        if (code.Length != 6) throw new UserError("The code has 6 digits.");
        // An explicit endpoint is tried alone; otherwise every online peer announcing a code is
        // tried in turn, and the first success returns.
        var peers = at != null ? new List<IPEndPoint> { at }
                                : Peers().Where(p => p.Pairing && Online(p) && p.EndPoint != null).Select(p => p.EndPoint!).ToList();
        if (peers.Count == 0)
            throw new UserError("No device nearby is showing a code. On the other device choose “Show a pairing code”, and check both are on the same Wi-Fi.");
        string? last = null;
        foreach (var ep in peers)
        {
            // A failed attempt moves on to the next peer; only the last failure's message reaches
            // the user.
            try { return await PairOnce(ep, code); }
            catch (UserError e) { last = e.Message; }
            catch (Exception ex) when (ex is SocketException or IOException or TimeoutException)
            { last = "Could not reach that device. If Windows asked about the firewall, allow Moodline on private networks."; }
        }
        throw new UserError(last ?? "Pairing did not work.");
    }

    /// <summary>
    /// Runs the initiator side: send a fresh public key, read the responder's key and commitment,
    /// derive the pair key, send the initiator MAC, then check the responder MAC and open the
    /// commitment before anything is stored. The 15 s token covers the whole exchange.
    /// </summary>
    async Task<(string Id, string Name)> PairOnce(IPEndPoint ep, string code)
    {
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await client.ConnectAsync(ep, cts.Token);
        var s = client.GetStream();
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        await WritePlain(s, new JsonObject { ["t"] = "pair", ["id"] = _id, ["name"] = Name,
                                             ["pub"] = Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo()) }, cts.Token);
        var hello = await ReadPlain(s, cts.Token);
        if ((string?)hello["t"] == "error") throw new UserError(ErrorText((string?)hello["msg"]));
        var peerId = (string)hello["id"]!;
        var key = PairKey(ecdh, (string)hello["pub"]!, code, _id, peerId);
        await WritePlain(s, new JsonObject { ["t"] = "confirm", ["mac"] = Mac(key, "initiator") }, cts.Token);
        var answer = await ReadPlain(s, cts.Token);
        if ((string?)answer["t"] == "error") throw new UserError(ErrorText((string?)answer["msg"]));
        // Both comparisons are fixed-time; missing mac, nonce or commit fields become empty arrays
        // that cannot match, so the pair is refused rather than stored.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromBase64String((string)answer["mac"]!), Convert.FromBase64String(Mac(key, "responder")))
            || !CryptographicOperations.FixedTimeEquals(Convert.FromBase64String((string?)hello["commit"] ?? ""),
                                                        Commit(key, Convert.FromBase64String((string?)answer["nonce"] ?? ""))))
            throw new UserError("That device answered with the wrong key. Pairing stopped.");
        var name = (string?)hello["name"] ?? "Device";
        StorePair(peerId, name, key);
        return (peerId, name);
    }

    /// <summary>
    /// Maps the responder's error codes to user text; unknown codes are shown raw after a generic
    /// prefix.
    /// </summary>
    static string ErrorText(string? code) => code switch
    {
        "not-pairing" => "That device is not showing a pairing code any more. Ask it for a new one.",
        "wrong-code" => "That code is not right. Check the 6 digits on the other device.",
        "not-paired" => "That device no longer knows this one. Pair them again.",
        "busy" => "That device is busy syncing. Try again in a moment.",
        _ => "The other device refused: " + code,
    };

    /// <summary>Both sides reach the same key: their private key against the public key the six digits
    /// vouched for, mixed with both identities so two code-derived keys can never land on the same one.</summary>
    static byte[] PairKey(ECDiffieHellman mine, string theirPub, string code, string idA, string idB)
    {
        // This second instance exists only to import the peer's SubjectPublicKeyInfo so its
        // PublicKey can be fed to the agreement.
        using var other = ECDiffieHellman.Create();
        other.ImportSubjectPublicKeyInfo(Convert.FromBase64String(theirPub), out _);
        var shared = mine.DeriveRawSecretAgreement(other.PublicKey);
        // Ordering the ids makes both sides build the same info string whichever one initiates,
        // e.g. ids "b" and "a" both give "ab".
        var a = string.CompareOrdinal(idA, idB) < 0 ? idA + idB : idB + idA;
        // The code goes into the salt, so a mistyped code yields a different key and the
        // confirmation MACs disagree.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32,
            salt: System.Text.Encoding.UTF8.GetBytes("moodline-code:" + code),
            info: System.Text.Encoding.UTF8.GetBytes("moodline pair " + a));
    }

    /// <summary>Confirmation MAC: proves both sides derived the same key from the same code, without
    /// either side ever sending it. A wrong code is caught here, not after a full sync.</summary>
    static string Mac(byte[] key, string role)
        => Convert.ToBase64String(HMACSHA256.HashData(key, System.Text.Encoding.UTF8.GetBytes("moodline confirm " + role)));

    /// <summary>The responder binds itself to its key before it sees the initiator's MAC, and opens this only
    /// after that MAC checked out, so a device that learns the code from the MAC is already too late.</summary>
    static byte[] Commit(byte[] key, byte[] nonce) => HMACSHA256.HashData(nonce, key);

    /// <summary>
    /// Any earlier pair with this id is removed first, so pairing again replaces the old key rather
    /// than adding a duplicate.
    /// </summary>
    void StorePair(string id, string name, byte[] key)
    {
        var pairs = LoadPairs(); pairs.RemoveAll(p => p.Id == id);
        pairs.Add(new Pair { Id = id, Name = name, Key = Protect(key) });
        SavePairs(pairs); Changed?.Invoke();
    }

    public void Unpair(string id) { var pairs = LoadPairs(); pairs.RemoveAll(p => p.Id == id); SavePairs(pairs); Changed?.Invoke(); }

    // ---------------- sync: pull the other device's library in read-only, then let go ----------------

    /// <summary>Exchange full libraries with the paired device over the network and merge theirs into ours,
    /// then let go of the connection.</summary>
    public async Task<MergeResult> SyncWith(string peerId, IPEndPoint? at = null)
    {
        // Fails early when the id is not in the stored pairs, before any network work.
        var pair = LoadPairs().FirstOrDefault(p => p.Id == peerId) ?? throw new UserError("That device is not paired.");
        var ep = at ?? Peers().FirstOrDefault(p => p.Id == peerId && Online(p))?.EndPoint
                 ?? throw new UserError(pair.Name + " is not on this network right now.");
        // Waits up to 30 s for a running sync in either direction to finish.
        if (!await _busy.WaitAsync(TimeSpan.FromSeconds(30))) throw new UserError("Another sync is still running.");
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            await client.ConnectAsync(ep, cts.Token);
            var s = client.GetStream();
            // Each side contributes a 16-byte nonce, so every sync gets its own session key even
            // though the pair key stays the same.
            var nonceI = RandomNumberGenerator.GetBytes(16);
            await WritePlain(s, new JsonObject { ["t"] = "sync", ["id"] = _id, ["nonce"] = Convert.ToBase64String(nonceI) }, cts.Token);
            var hello = await ReadPlain(s, cts.Token);
            if ((string?)hello["t"] == "error") throw new UserError(ErrorText((string?)hello["msg"]));
            // The responder's claimed id must match the pair, otherwise a different device at the
            // address would be talking to a key it does not hold.
            if ((string?)hello["id"] != peerId) throw new UserError("A different device answered at that address.");
            var key = SessionKey(Unprotect(pair.Key), nonceI, Convert.FromBase64String((string)hello["nonce"]!));

            // Ours first, so the other side always has something to read.
            var mine = (Snapshot)(await _onDb(() => DbExport()))!;
            await WriteSealed(s, key, Pack(mine), cts.Token);
            byte[] theirs;
            // A tag mismatch means the frame did not decrypt under this session key, which is
            // reported as a key problem.
            try { theirs = await ReadSealed(s, key, cts.Token); }
            catch (AuthenticationTagMismatchException) { throw new UserError("The keys did not match. Pair the two devices again."); }
            var snap = Unpack(theirs);
            // The merge runs through _onDb like the export above.
            var result = (MergeResult)(await _onDb(() => DbMerge(snap)))!;
            Remember(peerId, snap.DeviceName, result);
            Synced?.Invoke(snap.DeviceName, result);
            return result;
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            // Socket errors, stream errors and the 120 s timeout all become one user message; the
            // finally still releases _busy.
            throw new UserError("Lost the connection to " + pair.Name + ". Try again.");
        }
        finally { _busy.Release(); }
    }

    /// <summary>
    /// Reloads the pairs and quietly does nothing if this peer was unpaired meanwhile; an empty
    /// device name keeps the stored one.
    /// </summary>
    void Remember(string peerId, string name, MergeResult r)
    {
        var pairs = LoadPairs(); var p = pairs.FirstOrDefault(x => x.Id == peerId);
        if (p == null) return;
        p.Name = name.Length > 0 ? name : p.Name;
        // The "o" format gives a round-trip ISO 8601 UTC timestamp.
        p.LastSync = DateTime.UtcNow.ToString("o"); p.LastResult = r.ToString();
        SavePairs(pairs); Changed?.Invoke();
    }

    /// <summary>
    /// The salt is the initiator nonce followed by the responder nonce; ServeSync passes them in
    /// the same order, so both sides reach the same key.
    /// </summary>
    static byte[] SessionKey(byte[] pairKey, byte[] nonceI, byte[] nonceR)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, pairKey, 32, salt: [.. nonceI, .. nonceR],
                          info: System.Text.Encoding.UTF8.GetBytes("moodline sync"));

    /// <summary>One TCP listener serves both halves of a connection: a brand-new device arrives with a
    /// code, a paired one knows its key. The first frame decides which.</summary>
    async Task ListenTcp()
    {
        // Each accepted connection is served on its own task, so a slow peer does not hold up
        // further accepts.
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _tcp!.AcceptTcpClientAsync(_stop.Token); }
            catch { break; }
            _ = Task.Run(() => Serve(client));
        }
    }

    /// <summary>
    /// Serve owns the client and disposes it when done; a first message of any other type closes
    /// the connection without a reply, and every error is only logged.
    /// </summary>
    async Task Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var s = client.GetStream();
            var hello = await ReadPlain(s, cts.Token);
            switch ((string?)hello["t"])
            {
                case "pair": await ServePair(s, hello, cts.Token); break;
                case "sync": await ServeSync(s, hello, cts.Token); break;
            }
        }
        catch (Exception ex) { Log.Write("Sync connection: " + ex.Message); }
    }

    async Task ServePair(NetworkStream s, JsonNode hello, CancellationToken ct)
    {
        // The code is read once so a concurrent ClosePairing cannot change it partway through this
        // attempt.
        var code = _code;
        // Each attempt is counted as a guess before it is checked, so attempts at once can't outrun the count.
        if (code == null || !PairingOpen || Interlocked.Increment(ref _codeFailures) > 3)
        { await WritePlain(s, new JsonObject { ["t"] = "error", ["msg"] = "not-pairing" }, ct); return; }
        // A fresh key pair is made for every attempt, so no two attempts share a private key.
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var peerId = (string)hello["id"]!;
        var key = PairKey(ecdh, (string)hello["pub"]!, code, _id, peerId);
        // This nonce keys the commitment and is revealed only after the initiator's MAC has
        // checked out.
        var nonce = RandomNumberGenerator.GetBytes(16);
        await WritePlain(s, new JsonObject { ["t"] = "pair", ["id"] = _id, ["name"] = Name,
                                             ["pub"] = Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo()),
                                             ["commit"] = Convert.ToBase64String(Commit(key, nonce)) }, ct);
        var confirm = await ReadPlain(s, ct);
        // The attempt counts as good only if the message is a confirm and its MAC matches the
        // initiator MAC derived from this side's key.
        var good = (string?)confirm["t"] == "confirm"
            && CryptographicOperations.FixedTimeEquals(Convert.FromBase64String((string?)confirm["mac"] ?? ""), Convert.FromBase64String(Mac(key, "initiator")));
        if (!good)
        {
            if (_codeFailures >= 3) ClosePairing();       // three guesses close the window
            await WritePlain(s, new JsonObject { ["t"] = "error", ["msg"] = "wrong-code" }, ct);
            return;
        }
        // Sending the nonce now lets the initiator recompute the commitment it received in the
        // first reply.
        await WritePlain(s, new JsonObject { ["t"] = "confirm", ["mac"] = Mac(key, "responder"), ["nonce"] = Convert.ToBase64String(nonce) }, ct);
        StorePair(peerId, (string?)hello["name"] ?? "Device", key);
        // Closing right after storing means the same code cannot pair a second device.
        ClosePairing();
    }

    /// <summary>
    /// Runs the responder side: check the pair, take _busy, send its own nonce, then read the
    /// initiator's snapshot before sending its own.
    /// </summary>
    async Task ServeSync(NetworkStream s, JsonNode hello, CancellationToken ct)
    {
        var peerId = (string?)hello["id"] ?? "";
        var pair = LoadPairs().FirstOrDefault(p => p.Id == peerId);
        if (pair == null) { await WritePlain(s, new JsonObject { ["t"] = "error", ["msg"] = "not-paired" }, ct); return; }
        if (!await _busy.WaitAsync(TimeSpan.FromSeconds(10), ct)) { await WritePlain(s, new JsonObject { ["t"] = "error", ["msg"] = "busy" }, ct); return; }
        try
        {
            var nonceR = RandomNumberGenerator.GetBytes(16);
            await WritePlain(s, new JsonObject { ["t"] = "sync", ["id"] = _id, ["nonce"] = Convert.ToBase64String(nonceR) }, ct);
            // The initiator's nonce goes first, matching SyncWith, so both sides derive the same
            // session key.
            var key = SessionKey(Unprotect(pair.Key), Convert.FromBase64String((string)hello["nonce"]!), nonceR);
            var theirs = await ReadSealed(s, key, ct);
            var snap = Unpack(theirs);
            // Merging happens before exporting, so the snapshot sent back already includes what
            // was just merged.
            var result = (MergeResult)(await _onDb(() => DbMerge(snap)))!;
            var mine = (Snapshot)(await _onDb(() => DbExport()))!;
            await WriteSealed(s, key, Pack(mine), ct);
            Remember(peerId, snap.DeviceName, result);
            Synced?.Invoke(snap.DeviceName, result);
        }
        finally { _busy.Release(); }
    }

    // ---------------- framing: length-prefixed messages, handshake in the open, then sealed ----------------

    /// <summary>Library payloads, gzipped.</summary>
    static byte[] Pack(Snapshot snap)
    {
        // The gzip stream is closed in its own block so its last bytes are flushed before ToArray;
        // leaveOpen keeps the memory stream usable afterwards.
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            JsonSerializer.Serialize(gz, snap, Db.SnapJson);
        return ms.ToArray();
    }
    static Snapshot Unpack(byte[] data)
    {
        using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        // A JSON null payload becomes a user error rather than a null snapshot.
        return JsonSerializer.Deserialize<Snapshot>(gz, Db.SnapJson) ?? throw new UserError("The other device sent an empty library.");
    }

    static async Task WriteFrame(Stream s, byte[] body, CancellationToken ct)
    {
        // Each frame is a 4-byte big-endian length and then the body, e.g. a 300-byte body is
        // prefixed 00 00 01 2C.
        var len = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(len, body.Length);
        await s.WriteAsync(len, ct); await s.WriteAsync(body, ct); await s.FlushAsync(ct);
    }
    static async Task<byte[]> ReadFrame(Stream s, CancellationToken ct)
    {
        // ReadExactlyAsync throws EndOfStreamException, an IOException, if the peer closes
        // mid-frame.
        var len = new byte[4]; await s.ReadExactlyAsync(len, ct);
        var n = BinaryPrimitives.ReadInt32BigEndian(len);
        // The length is checked before allocating, so negative or oversized values never reach new
        // byte[n].
        if (n < 0 || n > MaxFrame) throw new IOException("Frame too large");
        var body = new byte[n]; await s.ReadExactlyAsync(body, ct); return body;
    }
    static Task WritePlain(Stream s, JsonObject msg, CancellationToken ct)
        => WriteFrame(s, System.Text.Encoding.UTF8.GetBytes(msg.ToJsonString()), ct);
    static async Task<JsonNode> ReadPlain(Stream s, CancellationToken ct)
    {
        var body = await ReadFrame(s, ct);
        // Handshake messages are small JSON, so anything over 64 KiB is rejected even though the
        // frame limit allows more.
        if (body.Length > 64 * 1024) throw new IOException("Handshake too large");
        return JsonNode.Parse(body) ?? throw new IOException("Empty message");
    }
    /// <summary>nonce(12) || tag(16) || ciphertext; AES-GCM, random nonce per message.</summary>
    static Task WriteSealed(Stream s, byte[] key, byte[] plain, CancellationToken ct)
    {
        // A random 12-byte nonce per message means the same key is never used with a repeated
        // nonce within a session in practice.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16]; var cipher = new byte[plain.Length];
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, plain, cipher, tag);
        return WriteFrame(s, [.. nonce, .. tag, .. cipher], ct);
    }
    static async Task<byte[]> ReadSealed(Stream s, byte[] key, CancellationToken ct)
    {
        var frame = await ReadFrame(s, ct);
        // 28 bytes is the 12-byte nonce plus the 16-byte tag; a shorter frame cannot hold both.
        if (frame.Length < 28) throw new IOException("Short frame");
        var plain = new byte[frame.Length - 28];
        using var gcm = new AesGcm(key, 16);
        // Decrypt throws AuthenticationTagMismatchException when the tag does not verify, so
        // tampered or wrongly keyed data never comes back as plaintext.
        gcm.Decrypt(frame.AsSpan(0, 12), frame.AsSpan(28), frame.AsSpan(12, 16), plain);
        return plain;
    }
}
