using System.IO;
using static Moodline.Tests.Scratch;

namespace Moodline.Tests;

/// <summary>Backups go to the one data folder, where SyncTest writes one too, so the two don't run side by side.</summary>
[Collection("data folder")]
public class BackupTests
{
    [Fact]
    public void ADailyBackupIsWrittenOnceADayNotForAnEmptyLibraryAndFourteenAreKept()
    {
        if (Directory.Exists(Db.BackupDir)) Directory.Delete(Db.BackupDir, true);
        using var db = NewDb();
        db.DailyBackup();
        Assert.Empty(Directory.GetFiles(Db.BackupDir));

        db.AddSong(new Song { Id = "backup00001", Title = "First" });
        db.DailyBackup();
        var today = Path.Combine(Db.BackupDir, $"moodline-{DateTime.Now:yyyy-MM-dd}.moodline");
        var written = File.ReadAllText(today);
        db.AddSong(new Song { Id = "backup00002", Title = "Second" });
        db.DailyBackup();
        Assert.Equal(written, File.ReadAllText(today));

        for (var d = 1; d <= 15; d++) File.WriteAllText(Path.Combine(Db.BackupDir, $"moodline-{DateTime.Now.AddDays(-d):yyyy-MM-dd}.moodline"), "{}");
        db.DailyBackup();
        var kept = Directory.GetFiles(Db.BackupDir).Order().ToList();
        Assert.Equal(14, kept.Count);
        Assert.Equal(today, kept[^1]);
        Assert.EndsWith($"moodline-{DateTime.Now.AddDays(-13):yyyy-MM-dd}.moodline", kept[0]);
    }
}
