using System.IO;
using Mint.Client;

namespace Moodline;

/// <summary>
/// Licensing: the licence client, its cached status, and the wording the interface shows for it.
/// </summary>
public static class Licensing
{
    // Fixed at build time, so a released copy always talks to the same server.
    public const string ServerUrl = "https://vendor.example";
    /// <summary>
    /// The product name is joined into StoreUrl and sent to the licence client, so changing it
    /// points both at a different product.
    /// </summary>
    public const string Product = "moodline";

    // Public keys used to verify licences and releases.
    private const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    private const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";

    /// <summary>Two weeks from first run.</summary>
    public const int TrialDays = 14;

    /// <summary>The privacy policy page.</summary>
    public const string PrivacyUrl = "https://vendor.example/privacy";

    /// <summary>The date this version was released.</summary>
    public static readonly DateOnly ReleasedOn = new(2026, 10, 15);

    public static string StoreUrl => ServerUrl + "/p/" + Product;
    public static string ManageUrl => ServerUrl + "/licence";

    public static string Version
    {
        // Only three parts are kept, so a revision number in the assembly version never reaches
        // the licence server or the interface.
        get { var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    /// <summary>
    /// Until the first successful read, the status is a trial with no message; a failed read keeps
    /// whatever was last stored.
    /// </summary>
    private static LicenceStatus _status = new(LicenceState.Trial, "");
    /// <summary>
    /// A negative stamp means never read, which forces the first Status access to reload.
    /// </summary>
    private static long _statusAt = -1;

    /// <summary>A newer version waiting to be installed, if one is known.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    /// <summary>
    /// Built lazily on first use, so the data folder is final by then; Main sets it from --data
    /// before touching the client.
    /// </summary>
    public static MintClient Client => _client ??= new(new MintOptions
    {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Path.Combine(Paths.DataDir, "licence"),
        TrialRegistryKey = Paths.IsCustom ? "Software\\Mint\\moodline-test-" + Paths.StableId : null,
    });
    private static MintClient? _client;

    /// <summary>The cached status, re-read at most once a minute.</summary>
    public static LicenceStatus Status
    {
        get
        {
            // TickCount64 is monotonic, so clock changes neither skip nor repeat the one-minute
            // refresh.
            if (_statusAt < 0 || Environment.TickCount64 - _statusAt >= 60_000) Reload();
            return _status;
        }
    }

    public static bool CanPlay => Status.CanRun;

    /// <summary>Re-reads the status from the licence client.</summary>
    public static void Reload()
    {
        // The stamp is set before the call, so a failing client is retried at most once a minute
        // rather than on every read.
        _statusAt = Environment.TickCount64;
        try { _status = Client.GetStatus(); }
        catch (Exception ex) { Log.Write("Licence: " + ex.Message); }
    }

    /// <summary>Put a fresh result in place without waiting for the next read.</summary>
    public static void Set(LicenceStatus s)
    {
        _status = s;
        // Restarting the minute here stops Status from replacing a fresh result with an immediate
        // reload.
        _statusAt = Environment.TickCount64;
    }

    /// <summary>Short words for the licence state, with the days left during the trial.</summary>
    public static string Label(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialEnded => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.Unknown => "Licence needs a check",
        LicenceState.VersionNotCovered => "This version is not covered",
        _ => s.State.ToString(),
    };

    /// <summary>The licence state as the interface shows it, with any pending update.</summary>
    public static object Describe()
    {
        // Read once so every field below describes the same status even if the minute runs out
        // meanwhile.
        var s = Status;
        return new
        {
            state = s.State.ToString(),
            canRun = s.CanRun,
            label = Label(s),
            message = s.Message,
            trialDaysLeft = s.TrialDaysLeft,
            licensee = s.Licence?.Email,
            supportUntil = s.Licence?.UpdatesUntil.ToString("d MMM yyyy"),
            storeUrl = StoreUrl,
            manageUrl = ManageUrl,
            update = PendingUpdate == null ? null : new
            {
                version = PendingUpdate.Version,
                notes = PendingUpdate.Notes,
                sizeMb = Math.Round(PendingUpdate.Size / 1048576.0, 1),
            },
        };
    }
}
