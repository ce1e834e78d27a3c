// Stand-in for the Mint.Client licence client, which no package registry serves and whose
// licence server can't be reached from here. It holds only the members Moodline calls. The trial
// is kept for real in DataDirectory; every call that would need the licence server refuses.
using System.IO;

namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; set; } = "";
    public string Product { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public DateOnly ReleasedOn { get; set; }
    public string LicencePublicKey { get; set; } = "";
    public string ReleasePublicKey { get; set; } = "";
    public int TrialDays { get; set; }
    public string DataDirectory { get; set; } = "";
    /// <summary>Not used by this stand-in: the trial start is kept in DataDirectory only.</summary>
    public string? TrialRegistryKey { get; set; }
}

public enum LicenceState { Licensed, Trial, TrialEnded, Revoked, Unknown, VersionNotCovered }

public enum CheckOutcome { Verified, NotChecked, Unreachable }

public sealed class Licence
{
    public string Email { get; init; } = "";
    public DateOnly UpdatesUntil { get; init; }
}

public sealed class LicenceStatus(LicenceState state, string message, int trialDaysLeft = 0, Licence? licence = null)
{
    public LicenceState State { get; } = state;
    public string Message { get; } = message;
    public int TrialDaysLeft { get; } = trialDaysLeft;
    public Licence? Licence { get; } = licence;
    public bool CanRun => State is LicenceState.Licensed or LicenceState.Trial;
}

public sealed record RefreshResult(LicenceStatus Status, CheckOutcome Outcome);

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public string Notes { get; init; } = "";
    public long Size { get; init; }
}

public sealed record UpdateCheck(bool UpdateAvailable, bool Entitled, string? LatestVersion, UpdateInfo? Update);

public sealed class MintUnreachableException(string message) : Exception(message);

public sealed class MintClient(MintOptions options)
{
    string TrialFile => Path.Combine(options.DataDirectory, "trial-start");
    string NoCountFile => Path.Combine(options.DataDirectory, "install-count-off");

    /// <summary>The trial starts at the first call for a data directory and runs TrialDays from then.</summary>
    public LicenceStatus GetStatus()
    {
        Directory.CreateDirectory(options.DataDirectory);
        if (!File.Exists(TrialFile)) File.WriteAllText(TrialFile, DateTime.UtcNow.ToString("o"));
        // A start date that can't be read counts as a trial that has ended, never as a new one.
        if (!DateTime.TryParse(File.ReadAllText(TrialFile).Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var start))
            return new LicenceStatus(LicenceState.TrialEnded, "The trial has ended.");
        var left = Math.Min(options.TrialDays, options.TrialDays - (int)(DateTime.UtcNow - start.ToUniversalTime()).TotalDays);
        return left > 0
            ? new LicenceStatus(LicenceState.Trial, "", left)
            : new LicenceStatus(LicenceState.TrialEnded, "The trial has ended.");
    }

    public Task<RefreshResult> RefreshAsync(bool allowNetwork) =>
        Task.FromResult(new RefreshResult(GetStatus(), allowNetwork ? CheckOutcome.Unreachable : CheckOutcome.NotChecked));

    /// <summary>There is no licence server behind this stand-in, so no key is ever accepted.</summary>
    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "That licence key was not accepted.", GetStatus()));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() => throw new MintUnreachableException("The update server cannot be reached.");

    public Task<string> DownloadUpdateAsync(UpdateInfo update) => throw new MintUnreachableException("The update server cannot be reached.");

    public void LaunchInstaller(string file, UpdateInfo update, string arguments, bool wait) =>
        throw new MintUnreachableException("No update was downloaded.");

    /// <summary>Nothing is sent: there is no server to count installs.</summary>
    public Task<bool> PingIfDueAsync() => Task.FromResult(false);

    public Task PingRemovedAsync(CancellationToken cancel) => Task.CompletedTask;

    public bool IsInstallCountingEnabled => !File.Exists(NoCountFile);

    public void SetInstallCountingEnabled(bool on)
    {
        Directory.CreateDirectory(options.DataDirectory);
        if (on) File.Delete(NoCountFile);
        else File.WriteAllText(NoCountFile, "");
    }
}
