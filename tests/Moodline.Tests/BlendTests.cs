using static Moodline.SyncTest;
using static Moodline.Tests.Scratch;

namespace Moodline.Tests;

public class BlendTests
{
    static Blend Mix(Db db, string name, params (string Mood, int Weight)[] parts) =>
        new() { Name = name, Parts = parts.Select(p => new BlendPart { Mood = MoodId(db, p.Mood), Weight = p.Weight }).ToList() };

    static void Add(Db db, string id, string channel, string mood, int rating = 0, string language = "") =>
        db.AddSong(new Song { Id = id, Title = id, Channel = channel, Rating = rating, Language = language, Moods = [MoodId(db, mood)] });

    [Theory]
    [InlineData(" ", 50)]
    [InlineData("Evening", 0)]
    [InlineData("evening mix", 50)]
    public void SaveBlendRefusesNoNameNoShareAndATakenName(string name, int weight)
    {
        using var db = NewDb();
        db.SaveBlend(Mix(db, "Evening mix", ("Sober", 50)));
        Assert.Throws<UserError>(() => db.SaveBlend(Mix(db, name, ("Sober", weight), ("English", 0))));
    }

    [Fact]
    public void SaveBlendUpdatesByIdAndDropsPartsWithoutAShare()
    {
        using var db = NewDb();
        var id = db.SaveBlend(Mix(db, "Evening", ("Sober", 50)));
        var edit = Mix(db, "Evening mix", ("English", 70), ("Sober", 0), ("Old Melody", 30));
        edit.Id = id; edit.MinRating = 3; edit.Eras = ["90s"];
        Assert.Equal(id, db.SaveBlend(edit));
        var saved = Assert.Single(db.Blends());
        Assert.Equal(("Evening mix", 3, "90s"), (saved.Name, saved.MinRating, string.Join(',', saved.Eras)));
        Assert.Equal([(MoodId(db, "English"), 70), (MoodId(db, "Old Melody"), 30)], saved.Parts.Select(p => (p.Mood, p.Weight)));
    }

    [Fact]
    public void BlendsDropPartsOfDeletedMoodsAndDeleteBlendRemovesIt()
    {
        using var db = NewDb();
        var id = db.SaveBlend(Mix(db, "Evening", ("Sober", 50), ("English", 50)));
        db.DeleteMood(MoodId(db, "English"));
        Assert.Equal([MoodId(db, "Sober")], Assert.Single(db.Blends()).Parts.Select(p => p.Mood));
        db.DeleteBlend(id);
        Assert.Empty(db.Blends());
        Assert.Contains(db.Export().Tombstones, t => t.Kind == "blend");
    }

    [Fact]
    public void BlendSongsAppliesTheFilters()
    {
        using var db = NewDb();
        Add(db, "soberEn5000", "a", "Sober", 5, "en");
        Add(db, "soberHi5000", "b", "Sober", 5, "hi");
        Add(db, "soberEn1000", "c", "Sober", 1, "en");
        Add(db, "englishEn50", "d", "English", 5, "en");
        var blend = Mix(db, "Evening", ("Sober", 60), ("English", 40));
        blend.MinRating = 3; blend.Languages = ["en"];
        Assert.Equal(["soberEn5000", "englishEn50"], db.BlendSongs(blend).SelectMany(p => p.Songs).Select(s => s.Id));
    }

    [Fact]
    public void BlendInterleavesByWeightAndMarksEachSongsMood()
    {
        using var db = NewDb();
        for (var i = 0; i < 4; i++) Add(db, "sober000" + i + "xx", "s" + i, "Sober");
        for (var i = 0; i < 2; i++) Add(db, "english" + i + "xxx", "e" + i, "English");
        long sober = MoodId(db, "Sober"), english = MoodId(db, "English");
        var list = Shuffle.Blend(db.BlendSongs(Mix(db, "Mostly sober", ("Sober", 70), ("English", 30))));
        Assert.Equal([sober, sober, english, sober, sober, english], list.Select(s => s.Via!.Value));
        Assert.All(list, s => Assert.Contains(s.Via!.Value, s.Moods));
    }

    [Fact]
    public void BlendPlaysASongInTwoMoodsOnce()
    {
        using var db = NewDb();
        Add(db, "bothmoods01", "a", "Sober");
        db.SetSongMoods("bothmoods01", [MoodId(db, "Sober"), MoodId(db, "English")]);
        Add(db, "onlysober01", "b", "Sober");
        Add(db, "onlyenglish", "c", "English");
        var list = Shuffle.Blend(db.BlendSongs(Mix(db, "Even", ("Sober", 50), ("English", 50))));
        Assert.Equal(["bothmoods01", "onlyenglish", "onlysober01"], list.Select(s => s.Id).Order());
    }

    [Fact]
    public void SmartShuffleKeepsEverySong()
    {
        var songs = Enumerable.Range(0, 30).Select(i => new Song
        {
            Id = "song" + i, Channel = "ch" + i % 4, Rating = i % 6,
            LastPlayed = i % 3 == 0 ? null : DateTime.UtcNow.AddDays(-i).ToString("o"),
        }).ToList();
        Assert.Equal(songs.Select(s => s.Id).Order(), Shuffle.Smart(songs, new Random(7)).Select(s => s.Id).Order());
    }

    [Fact]
    public void SpreadChannelsPullsOneUploadersSongsApart()
    {
        Song S(string id, string channel) => new() { Id = id, Channel = channel };
        var list = new List<Song> { S("a1", "A"), S("a2", "a"), S("b1", "B"), S("n1", ""), S("n2", ""), S("c1", "C"), S("c2", "C") };
        Shuffle.SpreadChannels(list);
        Assert.Equal("a1 b1 a2 n1 n2 c1 c2", string.Join(' ', list.Select(s => s.Id)));
    }
}
