using System.Text.Json;

namespace Moodline.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other.
/// </summary>
[Collection("data folder")]
public class SyncTests
{
    [Fact]
    public async Task ProgramsOwnSyncCheckPasses()
    {
        var (code, output) = await SyncTest.Run(Scratch.Dir());
        Assert.True(code == 0, output);
        // Output is the failure message. Every line after the first must report PASS.
        Assert.All(output.Split('\n').Skip(1), line => Assert.StartsWith("PASS", line));
    }

    [Fact]
    public async Task DevicesFindEachOtherThenPairAndSyncWithoutAnAddress()
    {
        var dir = Scratch.Dir();
        // One shared lock means the two services never touch their libraries at the same moment.
        Task<object?> bridge(Func<object?> f) { lock (dir) return Task.FromResult(f()); }
        using var a = new Db(Path.Combine(dir, "a.db"));
        using var b = new Db(Path.Combine(dir, "b.db"));
        a.AddSong(new Song { Id = "discover001", Title = "Found nearby" });
        var pairsA = new List<SyncService.Pair>(); var pairsB = new List<SyncService.Pair>();
        using var sa = new SyncService(a.DeviceId, "Desktop", bridge, 47821, 47822)
        { DbExport = a.Export, DbMerge = a.Merge, LoadPairs = () => Copy(pairsA), SavePairs = l => pairsA = l };
        using var sb = new SyncService(b.DeviceId, "Laptop", bridge, 47821, 47823)
        { DbExport = b.Export, DbMerge = b.Merge, LoadPairs = () => Copy(pairsB), SavePairs = l => pairsB = l };

        // Pairing opens before a starts, so a's announcements already carry the pairing flag that
        // b waits for.
        sb.Start();
        var code = sa.OpenPairing();
        sa.Start();
        // Polls at most 100 times at 100 ms, about ten seconds.
        for (var i = 0; i < 100 && !(sa.Peers().Any(p => p.Id == b.DeviceId) && sb.Peers().Any(p => p.Id == a.DeviceId && p.Pairing)); i++)
            await Task.Delay(100);
        Assert.Equal("Desktop", Assert.Single(sb.Peers()).Name);
        Assert.Equal("Laptop", Assert.Single(sa.Peers()).Name);

        // Only the code is given; the peer is found through discovery.
        var (id, name) = await sb.PairWith(code);
        Assert.Equal((a.DeviceId, "Desktop"), (id, name));
        var result = await sb.SyncWith(id);
        Assert.Equal(1, result.SongsAdded);
        Assert.Equal("Found nearby", b.Song("discover001")!.Title);
    }

    static List<SyncService.Pair> Copy(List<SyncService.Pair> l) =>
        JsonSerializer.Deserialize<List<SyncService.Pair>>(JsonSerializer.Serialize(l))!;
}
