using static Moodline.SyncTest;
using static Moodline.Tests.Scratch;

namespace Moodline.Tests;

public class LibraryTests
{
    /// <summary>Three songs: one in Sober, one in English, one in the inbox.</summary>
    static Db Library()
    {
        var db = NewDb();
        db.AddSong(new Song { Id = "rainsong001", Title = "Rain song", Channel = "Alpha", Language = "en", Era = "90s", Rating = 5,
            Plays = 3, LastPlayed = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), AddedAt = "2026-01-01T00:00:00.000Z", Moods = [MoodId(db, "Sober")] });
        db.AddSong(new Song { Id = "bluemorn002", Title = "Blue morning", Channel = "Beta", Language = "hi", Era = "70s", Rating = 2,
            AddedAt = "2026-02-01T00:00:00.000Z", Moods = [MoodId(db, "English")] });
        db.AddSong(new Song { Id = "calmnight03", Title = "Calm", Channel = "Gamma", Note = "rain at night", Language = "en", Era = "70s",
            Plays = 1, LastPlayed = "2020-01-01T00:00:00.000Z", AddedAt = "2026-03-01T00:00:00.000Z" });
        return db;
    }

    [Fact]
    public void AddSongRefusesWhatIsNotAVideoAndReportsOneAlreadyThere()
    {
        using var db = NewDb();
        Assert.Throws<UserError>(() => db.AddSong(new Song { Id = "not a video", Title = "x" }));
        Assert.True(db.AddSong(new Song { Id = "dQw4w9WgXcQ", Title = "" }));
        Assert.False(db.AddSong(new Song { Id = "dQw4w9WgXcQ", Title = "Again" }));
        Assert.Equal("dQw4w9WgXcQ", db.Song("dQw4w9WgXcQ")!.Title);
        Assert.Equal(1, db.SongCount());
    }

    [Fact]
    public void UpdateSongSetsOnlyTheNamedFieldsAndSetSongMoodsReplacesTheMoods()
    {
        using var db = Library();
        db.UpdateSong("rainsong001", Json("""{"title":"Rain song (live)","end":null,"start":12,"embedBlocked":true}"""));
        var s = db.Song("rainsong001")!;
        Assert.Equal(("Rain song (live)", "Alpha", 5, 12.0, (double?)null, true), (s.Title, s.Channel, s.Rating, s.Start, s.End, s.EmbedBlocked));
        Assert.Equal([MoodId(db, "Sober")], s.Moods);

        db.SetSongMoods("rainsong001", [MoodId(db, "English"), MoodId(db, "Old Melody"), 999]);
        Assert.Equal([MoodId(db, "English"), MoodId(db, "Old Melody")], db.Song("rainsong001")!.Moods.Order());
        db.SetSongMoods("rainsong001", []);
        Assert.Equal(2, db.InboxCount());
    }

    [Fact]
    public void RemoveSongLeavesATombstone()
    {
        using var db = Library();
        db.RemoveSong("bluemorn002");
        Assert.Null(db.Song("bluemorn002"));
        Assert.Contains(db.Export().Tombstones, t => t.Kind == "song" && t.Key == "bluemorn002");
    }

    [Theory]
    [InlineData("inbox", null, 0, 0, "", "added", "", "", "calmnight03")]
    [InlineData("all", "Sober", 0, 0, "", "added", "", "", "rainsong001")]
    [InlineData("all", null, 2, 0, "", "added", "", "", "bluemorn002 rainsong001")]
    [InlineData("all", null, 0, 30, "", "added", "", "", "calmnight03 bluemorn002")]
    [InlineData("all", null, 0, 0, " rain ", "added", "", "", "calmnight03 rainsong001")]
    [InlineData("all", null, 0, 0, "", "added", "en", "", "calmnight03 rainsong001")]
    [InlineData("all", null, 0, 0, "", "added", "en hi", "70s", "calmnight03 bluemorn002")]
    [InlineData("all", null, 0, 0, "", "added", "en", "70s", "calmnight03")]
    [InlineData("all", null, 0, 0, "", "title", "", "", "bluemorn002 calmnight03 rainsong001")]
    [InlineData("all", null, 0, 0, "", "plays", "", "", "rainsong001 calmnight03 bluemorn002")]
    [InlineData("all", null, 0, 0, "", "rating", "", "", "rainsong001 bluemorn002 calmnight03")]
    public void SongsFiltersAndSorts(string scope, string? mood, int minRating, int notPlayedDays, string search, string sort, string languages, string eras, string expected)
    {
        using var db = Library();
        var q = new Db.Query(scope, mood is null ? null : MoodId(db, mood), minRating, notPlayedDays, search, sort, 0,
            languages.Split(' ', StringSplitOptions.RemoveEmptyEntries), eras.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(expected, string.Join(' ', db.Songs(q).Select(s => s.Id)));
    }

    [Fact]
    public void MostPlayedCountsPlaysAndNotSkips()
    {
        using var db = Library();
        db.RecordPlay("bluemorn002", false); db.RecordPlay("bluemorn002", false);
        db.RecordPlay("calmnight03", false);
        db.RecordPlay("rainsong001", true); db.RecordPlay("rainsong001", true); db.RecordPlay("rainsong001", true);
        Assert.Equal([("bluemorn002", 2), ("calmnight03", 1)], db.MostPlayed(30, 8).Select(x => (x.Song.Id, x.Count)));
    }

    [Fact]
    public void ANewLibraryGetsTheFourStarterMoods()
    {
        using var db = NewDb();
        Assert.Equal(["Sober/sober", "Heart-warming/warm", "English/eng", "Old Melody/old"], db.Moods().Select(m => m.Name + "/" + m.Color));
    }

    [Theory]
    [InlineData("  ")]
    [InlineData("sober")]
    [InlineData(" ENGLISH ")]
    public void AddMoodRefusesABlankOrTakenName(string name)
    {
        using var db = NewDb();
        Assert.Throws<UserError>(() => db.AddMood(name));
    }

    [Fact]
    public void AddMoodTakesTheNextFreeColourAndGoesLast()
    {
        using var db = NewDb();
        var id = db.AddMood(" Monsoon ");
        var mood = db.Moods().Last();
        Assert.Equal((id, "Monsoon", "rain", 4), (mood.Id, mood.Name, mood.Color, mood.Sort));
    }

    [Fact]
    public void RenameMoodKeepsTheColourUnlessGivenAndRefusesAnotherMoodsName()
    {
        using var db = NewDb();
        var sober = MoodId(db, "Sober");
        db.RenameMood(sober, "SOBER", null);
        Assert.Equal(("SOBER", "sober"), db.Moods().Where(m => m.Id == sober).Select(m => (m.Name, m.Color)).Single());
        db.RenameMood(sober, "Calm", "sky");
        Assert.Equal(("Calm", "sky"), db.Moods().Where(m => m.Id == sober).Select(m => (m.Name, m.Color)).Single());
        Assert.Throws<UserError>(() => db.RenameMood(sober, "english", null));
    }

    [Fact]
    public void DeleteMoodTakesTheMoodOffItsSongs()
    {
        using var db = Library();
        db.DeleteMood(MoodId(db, "Sober"));
        Assert.Empty(db.Song("rainsong001")!.Moods);
        Assert.Equal(2, db.InboxCount());
        Assert.DoesNotContain(db.Moods(), m => m.Name == "Sober");
    }

    [Fact]
    public void MoodsCountTheirSongsAndTime()
    {
        using var db = Library();
        db.UpdateSong("rainsong001", Json("""{"start":10,"end":70}"""));
        db.UpdateSong("bluemorn002", Json("""{"duration":200}"""));
        Assert.Equal([(1, 60.0), (1, 200.0), (0, 0.0)], db.Moods().Where(m => m.Name is "Sober" or "English" or "Old Melody").Select(m => (m.Count, m.Seconds)));
    }

    [Fact]
    public void ASkipCountsNoPlay()
    {
        using var db = Library();
        db.RecordPlay("bluemorn002", true);
        Assert.Equal((0, (string?)null), (db.Song("bluemorn002")!.Plays, db.Song("bluemorn002")!.LastPlayed));
        db.RecordPlay("bluemorn002", false);
        Assert.Equal(1, db.Song("bluemorn002")!.Plays);
        Assert.NotNull(db.Song("bluemorn002")!.LastPlayed);
    }

    [Fact]
    public void EarlySkipsCountSkipsInTheMoodSinceItWasKept()
    {
        using var db = Library();
        long sober = MoodId(db, "Sober"), english = MoodId(db, "English");
        for (var i = 0; i < 3; i++) db.RecordPlay("rainsong001", true, sober);
        db.RecordPlay("rainsong001", true, english);
        db.RecordPlay("rainsong001", false, sober);
        Assert.Equal(3, db.EarlySkips("rainsong001", sober));
        db.KeepInMood("rainsong001", sober);
        Assert.Equal(0, db.EarlySkips("rainsong001", sober));
        Thread.Sleep(5);
        db.RecordPlay("rainsong001", true, sober);
        Assert.Equal(1, db.EarlySkips("rainsong001", sober));
        Assert.Equal(1, db.EarlySkips("rainsong001", english));
    }
}
