using System.Text.Json;
using Mint.Client;

namespace Moodline.Tests;

public class LicensingTests
{
    /// <summary>
    /// daysLeft only shapes the Trial label, and one day takes the singular "day".
    /// </summary>
    [Theory]
    [InlineData(LicenceState.Licensed, 0, "Licensed")]
    [InlineData(LicenceState.Trial, 1, "Trial: 1 day left")]
    [InlineData(LicenceState.Trial, 9, "Trial: 9 days left")]
    [InlineData(LicenceState.TrialEnded, 0, "Trial ended")]
    [InlineData(LicenceState.Revoked, 0, "Licence revoked")]
    [InlineData(LicenceState.Unknown, 0, "Licence needs a check")]
    [InlineData(LicenceState.VersionNotCovered, 0, "This version is not covered")]
    public void LabelNamesEachState(LicenceState state, int daysLeft, string label) =>
        Assert.Equal(label, Licensing.Label(new LicenceStatus(state, "", daysLeft)));

    [Fact]
    public void DuringTheTrialItCanRunWithTheDaysLeft()
    {
        // Reload makes the status come from the scratch profile. With no licence there, a full
        // 14-day trial that can play and has a null licensee is expected.
        Licensing.Reload();
        var d = JsonSerializer.SerializeToElement(Licensing.Describe());
        Assert.Equal(("Trial", true, 14, "Trial: 14 days left"),
            (d.GetProperty("state").GetString(), d.GetProperty("canRun").GetBoolean(), d.GetProperty("trialDaysLeft").GetInt32(), d.GetProperty("label").GetString()));
        Assert.True(Licensing.CanPlay);
        Assert.Equal(JsonValueKind.Null, d.GetProperty("licensee").ValueKind);
    }
}
