using System.IO;
using System.Text.Json;
using static Moodline.SyncTest;
using static Moodline.Tests.Scratch;

namespace Moodline.Tests;

public class MergeTests
{
    [Fact]
    public void AnEditNewerThanTheDeletionSurvivesIt()
    {
        using var a = NewDb();
        using var b = NewDb();
        a.AddSong(new Song { Id = "kept0000001", Title = "Kept" });
        b.Merge(a.Export());
        a.RemoveSong("kept0000001");
        // The pause puts b's edit strictly after a's deletion. This newer-edit case is the one
        // under test.
        Thread.Sleep(5);
        b.UpdateSong("kept0000001", Json("""{"rating":4}"""));

        // On b the newer edit outranks the deletion, so nothing is removed. Merging back then
        // restores the song on a, counted as added, with b's rating.
        Assert.Equal(0, b.Merge(a.Export()).SongsRemoved);
        Assert.Equal(4, b.Song("kept0000001")!.Rating);
        Assert.Equal(1, a.Merge(b.Export()).SongsAdded);
        Assert.Equal(4, a.Song("kept0000001")!.Rating);
    }

    [Fact]
    public void TwoMoodsOfOneNameSettleOnOneUid()
    {
        using var a = NewDb();
        using var b = NewDb();
        a.AddMood("Monsoon");
        b.AddMood("monsoon");
        // The names differ only in case. The uid both libraries must settle on is the ordinally
        // smaller of the two.
        var lower = new[] { a, b }.Select(db => db.Export().Moods.Single(m => m.Name == "Monsoon" || m.Name == "monsoon").Uid).Min(StringComparer.Ordinal);
        b.Merge(a.Export());
        a.Merge(b.Export());
        foreach (var db in new[] { a, b })
        {
            // The two case variants count as one mood, so neither library gains an extra entry.
            Assert.Equal(5, db.Moods().Count);
            Assert.Equal(lower, db.Export().Moods.Single(m => m.Name.Equals("monsoon", StringComparison.OrdinalIgnoreCase)).Uid);
        }
        Assert.Equal(a.Export().Moods.Select(m => m.Uid).Order(), b.Export().Moods.Select(m => m.Uid).Order());
    }

    [Fact]
    public void ABlendNameClashGetsASuffix()
    {
        using var a = NewDb();
        using var b = NewDb();
        a.SaveBlend(new Blend { Name = "Chill", Parts = [new BlendPart { Mood = MoodId(a, "Sober"), Weight = 100 }] });
        b.SaveBlend(new Blend { Name = "Chill", Parts = [new BlendPart { Mood = MoodId(b, "English"), Weight = 100 }] });
        b.Merge(a.Export());
        // The incoming blend keeps its mood but is renamed "Chill (2)". Its part now points at b's
        // own id for "Sober", so mood ids are mapped into the receiving library.
        Assert.Equal([("Chill", MoodId(b, "English")), ("Chill (2)", MoodId(b, "Sober"))], b.Blends().Select(x => (x.Name, x.Parts.Single().Mood)));
    }

    [Fact]
    public void PlaysTakeTheLargerCount()
    {
        using var a = NewDb();
        using var b = NewDb();
        a.AddSong(new Song { Id = "played00001", Title = "Played" });
        b.Merge(a.Export());
        for (var i = 0; i < 3; i++) a.RecordPlay("played00001", false);
        b.RecordPlay("played00001", false);
        b.Merge(a.Export());
        a.Merge(b.Export());
        // Play counts merge by maximum, not by sum: 3 on a and 1 on b give 3 on both, not 4.
        Assert.Equal((3, 3), (a.Song("played00001")!.Plays, b.Song("played00001")!.Plays));
    }

    /// <summary>
    /// The last case is valid JSON naming the app, yet it still must be refused with a UserError.
    /// </summary>
    [Theory]
    [InlineData("this is not json")]
    [InlineData("null")]
    [InlineData("""{"app":"Moodline","format":2}""")]
    public void AFileThatIsNotALibraryIsRefused(string text)
    {
        using var db = NewDb();
        var file = Path.Combine(Dir(), "x.moodline");
        File.WriteAllText(file, text);
        Assert.Throws<UserError>(() => db.ImportFrom(file));
    }

    [Fact]
    public void MergeResultWordsWhatChanged()
    {
        // One takes the singular noun, and zero counts are left out of the sentence entirely.
        Assert.Equal("1 new song, 3 updated songs, 2 blend changes.", new MergeResult { SongsAdded = 1, SongsUpdated = 3, BlendsChanged = 2 }.ToString());
        var none = new MergeResult();
        Assert.False(none.Any);
        Assert.Equal("Already up to date.", none.ToString());
    }

    [Fact]
    public void TheLegacyLibraryIsImportedOnce()
    {
        var dir = Dir();
        var file = Path.Combine(dir, "library.json");
        // The empty mood name and the unknown "Gone" are dropped, and "monsoon" matches "Sober"'s
        // neighbour "Monsoon" by case. The entry whose id is not a video is skipped, so one song
        // is imported.
        File.WriteAllText(file, """
            {"Moods":["Sober","Monsoon",""],
             "Songs":[{"Id":"legacy00001","Title":"Old one","Channel":"C","Start":5,"End":null,"Plays":2,"Added":"2024-05-01T10:00:00Z","Moods":["monsoon","Sober","Gone"]},
                      {"Id":"not a video","Title":"Skipped"}]}
            """);
        using (var db = new Db(Path.Combine(dir, "moodline.db")))
        {
            Assert.Equal(1, db.ImportLegacy(file));
            var s = db.Song("legacy00001")!;
            Assert.Equal(("Old one", "C", 5.0, (double?)null, 2, "2024-05-01T10:00:00.000Z"), (s.Title, s.Channel, s.Start, s.End, s.Plays, s.AddedAt));
            Assert.Equal([MoodId(db, "Sober"), MoodId(db, "Monsoon")], s.Moods.Order());
            Assert.Equal(5, db.Moods().Count);
        }
        // The source is renamed with ".imported". A second import then finds nothing, returns 0
        // and adds no duplicate.
        Assert.False(File.Exists(file));
        Assert.True(File.Exists(file + ".imported"));
        using (var again = new Db(Path.Combine(dir, "moodline.db")))
        {
            Assert.Equal(0, again.ImportLegacy(file));
            Assert.Equal(1, again.SongCount());
        }
    }
}
