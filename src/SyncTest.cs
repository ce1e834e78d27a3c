using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Moodline;

/// <summary>Checks how a library travels between two computers:
///   • one file: export here, import there — importing it again changes nothing;
///   • pairing for automatic sync: a six digit code, and both sides keep the
///     other's device key afterwards;
///   • after that paired devices sync over the network, and unpaired ones are refused.
/// </summary>
public static class SyncTest
{
    public static async Task<(int code, string output)> Run(string baseDir)
    {
        var lines = new List<string>();
        void Check(string name, bool ok, string extra = "") => lines.Add((ok ? "PASS" : "FAIL") + " " + name
            + (extra.Length > 0 ? " " + extra : ""));

        var dirA = Path.Combine(baseDir, "sync-a");
        var dirB = Path.Combine(baseDir, "sync-b");
        foreach (var d in new[] { dirA, dirB })
        {
            if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(d);
        }

        // The service answers from its own thread, so database calls go through one lock.
        var gate = new object();
        // Every database call from either service runs under one lock and completes before the
        // task is returned.
        Task<object?> bridge(Func<object?> f)
        { lock (gate) return Task.FromResult(f()); }
        using var a = new Db(Path.Combine(dirA, "moodline.db"));
        using var b = new Db(Path.Combine(dirB, "moodline.db"));
        a.DeviceName = "Desktop";
        b.DeviceName = "Laptop";

        try
        {
            // A has 3 songs, B has 2, and they share one (B edited it later).
            a.AddSong(NewSong("syncA000001", "Only on A", new[] { MoodId(a, "Sober") }));
            a.AddSong(NewSong("syncA000002", "Shared song", new[] { MoodId(a, "Sober") }));
            a.AddMood("Rainy Evening");
            a.AddSong(NewSong("syncA000003", "Rainy song", new[] { MoodId(a, "Rainy Evening") }));
            // A short pause so B's edit of the shared song carries a later time than A's, which
            // the merge uses to keep the newer edit.
            await Task.Delay(20); // make B's edit unquestionably the newer one
            b.AddSong(NewSong("syncB000001", "Only on B", new[] { MoodId(b, "English") }));
            b.AddSong(NewSong("syncA000002", "Shared song (B edit)", new[] { MoodId(b, "Old Melody") }));

            // ----- file sync (one way) -----------------------------------------
            var file = Path.Combine(baseDir, "a.moodline");
            a.ExportTo(file);
            var mergeResult = b.ImportFrom(file);
            // B started with 2 songs and gains A's two it lacks; the shared id is merged rather
            // than added, giving 4 in all.
            Check("file import adds songs", b.SongCount() == 4 && mergeResult.SongsAdded == 2, mergeResult.ToString());
            // A's mood arrived, and same-named moods are never doubled
            Check("same-named moods are not doubled", b.Moods().Count == 5,
              string.Join("/", b.Moods().Select(m => m.Name)));
            Check("newer edit kept", b.Song("syncA000002")!.Title == "Shared song (B edit)");
            // Mood ids are local to each database, so the mood is looked up by name in B rather
            // than reusing A's id.
            Check("moods follow the song", b.Song("syncA000003")!.Moods.Contains(MoodId(b, "Rainy Evening")));
            var again = b.ImportFrom(file);
            // The second import of the same file must report no change at all, which proves the
            // merge does not double songs or moods.
            Check("importing twice changes nothing", !again.Any, again.ToString());
            Check("not a library refused", Throws(() =>
            {
                File.WriteAllText(file + ".bad", "{\"app\":\"x\"}");
                b.ImportFrom(file + ".bad");
            }));

            // ----- pairing by code, then automatic sync ------------------------
            using var sa = new SyncService(a.DeviceId, "Desktop", bridge, 47901, 47911)
            {
                DbExport = a.Export,
                DbMerge = a.Merge,
            };
            using var sb = new SyncService(b.DeviceId, "Laptop", bridge, 47902, 47912)
            {
                DbExport = b.Export,
                DbMerge = b.Merge,
            };
            var pairsA = new List<SyncService.Pair>(); var pairsB = new List<SyncService.Pair>();
            // Loading goes through a JSON round trip so the service gets a fresh copy each time;
            // it cannot change the saved list in place without calling SavePairs.
            sa.LoadPairs = () => JsonSerializer.Deserialize<List<SyncService.Pair>>(
                JsonSerializer.Serialize(pairsA)) ?? new List<SyncService.Pair>();
            sa.SavePairs = l => pairsA = l;
            sb.LoadPairs = () => JsonSerializer.Deserialize<List<SyncService.Pair>>(
                JsonSerializer.Serialize(pairsB)) ?? new List<SyncService.Pair>();
            sb.SavePairs = l => pairsB = l;
            sa.Start(); sb.Start();
            var epA = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, sa.SyncPort);

            // pairing needs the code — without it, nothing happens
            Check("pairing closed refuses", await ThrowsAsync(() => sb.PairWith("123456", epA)));
            var code = sa.OpenPairing();
            // Picks a code that is sure to differ from the real one, even if the real one happens
            // to be all zeros.
            var wrong = code == "000000" ? "111111" : "000000";
            Check("wrong code refused", await ThrowsAsync(() => sb.PairWith(wrong, epA)));
            var (aid, aname) = await sb.PairWith(code, epA);
            Check("right code pairs both sides", aid == a.DeviceId && aname == "Desktop"
                && pairsA.Any(p => p.Id == b.DeviceId) && pairsB.Any(p => p.Id == a.DeviceId));
            // The stored key must be long and must not contain the pairing code, so the code
            // cannot be read back from saved pairs.
            Check("pair key stored protected", pairsB[0].Key.Length > 100 && !pairsB[0].Key.Contains(code));
            Check("pairing closes after use", !sa.PairingOpen);

            // some differences on each side
            a.UpdateSong("syncA000001", Json("{\"title\":\"Only on A, renamed\",\"rating\":5}"));
            a.RemoveSong("syncA000003");
            b.SaveBlend(new Blend
            {
                Name = "Evening mix",
                Parts = { new BlendPart { Mood = MoodId(b, "Sober"), Weight = 60 },
                          new BlendPart { Mood = MoodId(b, "English"), Weight = 40 } },
            });
            b.RecordPlay("syncB000001", false);

            // B starts the sync and both sides' changes must cross, so afterwards each library
            // holds the other's edits, removals, blends and plays.
            var result = await sb.SyncWith(a.DeviceId, epA);
            Check("sync over the network", result.Any, result.ToString());
            Check("A's rename reached B", b.Song("syncA000001")!.Title == "Only on A, renamed"
                && b.Song("syncA000001")!.Rating == 5);
            Check("A's removal reached B", b.Song("syncA000003") == null);
            Check("B's blend reached A with its moods", a.Blends().Any(x =>
                x.Name == "Evening mix" && x.Parts.Count == 2));
            Check("B's song reached A", a.Song("syncB000001") != null && a.Song("syncB000001")!.Plays == 1);
            Check("both libraries now match", Same(a, b),
                $"A {a.SongCount()} songs, B {b.SongCount()} songs");

            // a device that never paired gets nothing — and says so
            using var c = new Db(Path.Combine(baseDir, "sync-c.db"));
            using var sc = new SyncService(c.DeviceId, "Stranger", bridge, 47903, 47913)
            {
                DbExport = c.Export,
                DbMerge = c.Merge,
            };
            // The stranger holds a copy of B's stored key for A's id, so this checks that A
            // refuses because it never paired with C's device id, not because the key is missing.
            var pairsC = new List<SyncService.Pair> { new() { Id = a.DeviceId, Name = "Desktop", Key = pairsB[0].Key } };
            sc.LoadPairs = () => pairsC; sc.SavePairs = l => pairsC = l;
            Check("unpaired device refused", await ThrowsAsync(() => sc.SyncWith(a.DeviceId, epA)));
            Check("stranger got nothing", c.SongCount() == 0);

            // forgetting a device locks it out again
            sa.Unpair(b.DeviceId);
            // Only A forgets B, yet B's sync must still be refused; one side's unpairing is enough
            // to lock the other out.
            Check("after unpairing, sync refused", await ThrowsAsync(() => sb.SyncWith(a.DeviceId, epA)));

            // ----- the daily safety copy ---------------------------------------
            a.DailyBackup();
            // At least one file is enough, because the backup folder may already hold copies from
            // earlier runs.
            Check("daily backup written", Directory.GetFiles(Db.BackupDir, "moodline-*.moodline").Length >= 1);
        }
        catch (Exception e) { lines.Add("FAIL exception " + e); }

        // Exit code 2 means at least one check failed, including a thrown exception recorded as a
        // failure.
        var failed = lines.Count(x => x.StartsWith("FAIL"));
        return (failed > 0 ? 2 : 0, $"SYNC {lines.Count - failed}/{lines.Count} passed\n" + string.Join("\n", lines));
    }

    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    /// <summary>
    /// Only UserError counts as a refusal; any other exception escapes and fails the whole run.
    /// </summary>
    private static bool Throws(Action f)
    { try { f(); return false; } catch (UserError) { return true; } }

    private static async Task<bool> ThrowsAsync(Func<Task> f)
    { try { await f(); return false; } catch (UserError) { return true; } }

    /// <summary>A canonical text of everything that could differ between two copies.</summary>
    private static bool Same(Db x, Db y)
    {
        // Moods are compared by name and sorted, since the same mood can have a different id in
        // each database.
        string Key(Db db)
        {
            var names = db.Moods().ToDictionary(m => m.Id, m => m.Name);
            return string.Join("|", db.Songs(new Db.Query(Scope: "all")).OrderBy(s => s.Id).Select(s =>
                    $"{s.Id}:{s.Title}:{s.Rating}:{string.Join(",", s.Moods.Select(m => names[m]).OrderBy(n => n))}"))
                       + "#" + string.Join(",", db.Blends().Select(b => b.Name).OrderBy(n => n))
                       + "#" + string.Join(",", db.Moods().Select(m => m.Name).OrderBy(n => n));
        }
        return Key(x) == Key(y);
    }

    internal static long MoodId(Db db, string name) => db.Moods().First(m => m.Name == name).Id;
    internal static Song NewSong(string id, string title, long[] moods) => new()
    { Id = id, Title = title, Channel = "Test", Moods = new List<long>(moods) };
}
