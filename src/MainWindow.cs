/*
 * Hosts the web interface and a separate YouTube view in one WPF window, and answers the
 * interface's requests. The constructor opens the database and adds both WebView2 controls to a
 * grid. Init runs after Loaded, creates one shared WebView2 environment, wires the events of both
 * views, then starts media controls, tray, hotkeys, sync, licence checks and finally any
 * self-test. Requests arrive as JSON with an id, a method m and arguments a; OnAppMessage passes
 * them to Call, which falls through to CallLicence and then CallSync, and answers with ok and
 * result or error. Events go the other way through Send.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinForms = System.Windows.Forms;

namespace Moodline;

/// <summary>
/// The window around the interface.
///
/// The interface itself (catalogue, moods, blends, practice screen) is plain HTML, CSS and
/// JavaScript in wwwroot. It runs inside a WebView2 and talks to this class through
/// window.chrome.webview.
///
/// The top WebView2 serves the interface from a virtual https address. The YouTube half is a
/// separate WebView2, placed exactly over the area where the practice player is meant to be.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// All outgoing JSON uses camelCase names, both for events and for replies to requests.
    /// </summary>
    static readonly JsonSerializerOptions JsonOut = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // Hourly timer that sends the install count when it is due.
    DispatcherTimer? _pingTimer;
    /// <summary>
    /// Updated by PingInstall and read by the --selftest-ping mode.
    /// </summary>
    string? _lastPing = "not yet";

    /// <summary>
    /// Used both for serving wwwroot and for checking where a request comes from in OnAppMessage.
    /// </summary>
    const string AppHost = "app.moodline.local";
    const string YouTubeHome = "https://www.youtube.com/";

    readonly string[] _args;
    readonly Db _db;
    readonly WebView2 _app = new();
    /// <summary>
    /// Hidden until the interface asks for it with ytShow. Top-left alignment lets ShowYouTubeAt
    /// place it with Margin alone.
    /// </summary>
    readonly WebView2 _yt = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Hidden };
    /// <summary>
    /// The last frame created in the interface view, read by VideoStats.
    /// </summary>
    CoreWebView2Frame? _ytFrame;
    /// <summary>
    /// Kept so the sign-in window can use the same environment, and therefore the same cookies, as
    /// the two views.
    /// </summary>
    CoreWebView2Environment? _env;

    /// <summary>
    /// _signingIn guards against a second sign-in window. _importAfterLoad tells OnYouTubeLoaded to
    /// run the playlist import.
    /// </summary>
    bool _signingIn, _importAfterLoad;
    /// <summary>
    /// Id of the video started on the watch page by PlayOnWatchPage. It is null when no such
    /// playback is active.
    /// </summary>
    string? _watchId;

    readonly string _selfTestMode;

    public MainWindow(string[] args)
    {
        _args = args;
        // The first argument starting with --selftest picks the mode; "" means a normal run.
        _selfTestMode = args.FirstOrDefault(x => x.StartsWith("--selftest")) ?? "";
        _db = new Db(Paths.DbFile);
        _db.ImportLegacy(Paths.LegacyLibraryFile);
        // A custom data folder can be seeded from a library file while it is still empty.
        if (Paths.IsCustom && ArgAfter("--seed") is { Length: > 0 } seed && _db.SongCount() == 0)
            _db.ImportFrom(seed);

        Title = "Moodline";
        Width = 1400; Height = 860;
        MinWidth = 1080; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Black;

        var grid = new Grid();
        grid.Children.Add(_app);
        // Added after _app, so the YouTube view is drawn over the interface where it is placed.
        grid.Children.Add(_yt);
        Content = grid;

        // Init waits for Loaded because media controls and hotkeys need the window's native
        // handle.
        Loaded += async (_, _) => await Init();
        Closed += (_, _) =>
        {
            // The database is disposed last, after the sync service that uses it.
            DisposePlatform();
            _sync?.Dispose();
            _db.Dispose();
        };
    }

    async Task Init()
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, Paths.WebViewDir,
                new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --disable-features=HardwareMediaKeyHandling"));
            _env = env;
            await _app.EnsureCoreWebView2Async(env);
            // Both views share one environment and its default profile, so they share cookies.
            // That is why the YouTube sign-in state is read and cleared through _app.
            await _yt.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException)
        {
            Log.Write("WebView2: " + ex.Message);
            MessageBox.Show(this, "Moodline needs Microsoft Edge WebView2, which is part of Windows 10 and 11.\n\nInstall it from https://go.microsoft.com/fwlink/p/?LinkId=2124703 and start Moodline again.", "Moodline");
            Close();
            // When the runtime is missing, the window closes before any handler or feature is set
            // up.
            return;
        }

        // Set on the shared profile, so it applies to the YouTube view as well.
        _app.CoreWebView2.Profile.PreferredTrackingPreventionLevel = CoreWebView2TrackingPreventionLevel.None;
        _app.DefaultBackgroundColor = System.Drawing.Color.FromArgb(15, 15, 16);
        var app = _app.CoreWebView2;
        app.SetVirtualHostNameToFolderMapping(AppHost, Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.Allow);
        app.WebMessageReceived += OnAppMessage;
        // Each frame the interface creates replaces the previous one. Only the latest is kept.
        app.FrameCreated += (_, e) => _ytFrame = e.Frame;
        app.NewWindowRequested += (_, e) =>
        {
            // Every new-window request from the interface is cancelled. YouTube addresses open in
            // the YouTube view; anything else is dropped.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Host.EndsWith("youtube.com"))
            {
                _yt.CoreWebView2.Navigate(e.Uri);
                Send("show-youtube");
            }
        };
        app.Settings.AreDefaultContextMenusEnabled = false;
        app.Settings.IsZoomControlEnabled = false;
        // Developer tools are enabled only when started with --devtools.
        app.Settings.AreDevToolsEnabled = _args.Contains("--devtools");
        app.Navigate($"https://{AppHost}/index.html");
        // Applied before the interface loads, so its native controls start in the saved theme.
        // Dark is the default.
        ApplyBrowserTheme(_db.Setting("theme") ?? "dark");

        var yt = _yt.CoreWebView2;
        // Address, history and title changes all go to OnYouTubeAddress. YouTube changes pages in
        // place, so the source alone would miss some of them.
        yt.SourceChanged += (_, _) => OnYouTubeAddress();
        yt.HistoryChanged += (_, _) => OnYouTubeAddress();
        yt.DocumentTitleChanged += (_, _) => OnYouTubeAddress();
        yt.NavigationCompleted += async (_, _) => await OnYouTubeLoaded();
        yt.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            // Links that would open a new window open in the YouTube view itself.
            yt.Navigate(e.Uri);
        };
        yt.NavigationStarting += (_, e) =>
        {
            // Google's sign-in page opens in its own window instead of the YouTube half.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Host == "accounts.google.com")
            {
                e.Cancel = true;
                // Deferred through the dispatcher, so this handler returns with the cancel set
                // before the modal sign-in window opens.
                Dispatcher.BeginInvoke(async () => await OpenSignIn());
            }
        };
        yt.WebMessageReceived += OnYouTubeMessage;
        // The YouTube view starts on the home page even while hidden, so it is ready when first
        // shown.
        yt.Navigate(YouTubeHome);

        InitMediaControls();
        InitTray();
        InitShortcuts();
        InitSync();
        InitLicence();
        Log.Write($"Started, {_db.SongCount()} songs");
        // Runs last because the self-test modes navigate both views and use sync and licensing,
        // which are set up above.
        StartSelfTest();
    }

    // ---- Message pump -------------------------------------------------------

    void Send(string ev, object? data = null)
    {
        // Any library change stamps the local time for AutoSync. SendQuiet undoes this for merged
        // remote changes.
        if (ev is "library-changed") _changedAt = DateTime.Now;   // lets the next sync know to run
        var json = JsonSerializer.Serialize(new { @event = ev, data }, JsonOut);
        // Messages sent before the interface view exists are dropped.
        _app.CoreWebView2?.PostWebMessageAsJson(json);
    }

    async void OnAppMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only our own interface may ask for things, not whatever else might be shown in the window.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src) || src.Host != AppHost) return;

        JsonElement msg;
        // Unparsable messages are dropped without a reply.
        try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch { return; }

        // An id of 0 or none means no reply is sent, so the call is fire-and-forget.
        long id = msg.TryGetProperty("id", out var i) ? i.GetInt64() : 0;
        var method = msg.GetProperty("m").GetString() ?? "";
        // A missing "a" leaves a default element that is not an object. The helpers below then
        // return their defaults.
        var args = msg.TryGetProperty("a", out var a) ? a : default;
        try
        {
            object? result = await Call(method, args);
            if (id != 0) _app.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, ok = true, result }, JsonOut));
        }
        catch (Exception ex)
        {
            // A UserError's text goes to the screen as written. Any other exception is logged in
            // full, and the screen gets a general message.
            if (ex is not UserError) Log.Write($"{method} failed: {ex}");
            var text = ex is UserError ? ex.Message : "Something went wrong. Details are in the log.";
            if (id != 0) _app.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, ok = false, error = text }, JsonOut));
        }
    }

    /// <summary>
    /// Each helper returns its default when the arguments are not an object, the key is missing, or
    /// the value has the wrong JSON type.
    /// </summary>
    static string Str(JsonElement a, string k, string d = "") => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? d : d;
    static int Int(JsonElement a, string k, int d = 0) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : d;
    static long? Long(JsonElement a, string k) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
    static bool Bool(JsonElement a, string k) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    static List<long> Longs(JsonElement a, string k) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt64()).ToList() : [];
    static List<string> Strs(JsonElement a, string k) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList() : [];

    /// <summary>
    /// Defaults: scope "all", sort "added", and 0 for the number filters and the limit. The mood is
    /// null when not given.
    /// </summary>
    Db.Query ToQuery(JsonElement a) => new(Str(a, "scope", "all"), Long(a, "mood"), Int(a, "minRating"), Int(a, "notPlayedDays"), Str(a, "search"), Str(a, "sort", "added"), Int(a, "limit"),
        Strs(a, "languages"), Strs(a, "eras"));

    static Blend ToBlend(JsonElement a) => new()
    {
        Id = Long(a, "id") ?? 0,
        Name = Str(a, "name"),
        MinRating = Int(a, "minRating"),
        NotPlayedDays = Int(a, "notPlayedDays"),
        Languages = Strs(a, "languages"),
        Eras = Strs(a, "eras"),
        Parts = a.TryGetProperty("parts", out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Select(x => new BlendPart { Mood = Long(x, "mood") ?? 0, Weight = Math.Clamp(Int(x, "weight"), 0, 100) }).ToList()
            : [],
    };

    /// <summary>
    /// Methods not matched here go to CallLicence and from there to CallSync, which throws "Unknown
    /// request" for anything still unmatched.
    /// </summary>
    async Task<object?> Call(string m, JsonElement a)
    {
        switch (m)
        {
            case "state":
                return new
                {
                    moods = _db.Moods(), songs = _db.SongCount(), inbox = _db.InboxCount(),
                    musicMode = _db.Setting("musicMode") == "1",
                    theme = _db.Setting("theme") ?? "dark",
                    fadeSecs = int.TryParse(_db.Setting("fadeSecs"), out var fs) ? fs : 0,
                    version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3),
                    compact = _compact,
                    media = _smtc != null,
                    licence = Licensing.Describe(),
                    otherCopy = Process.GetProcessesByName("Moodline").Any(p => p.Id != Environment.ProcessId),
                    selfTest = _selfTestMode.Length == 0 ? null : new { mode = _selfTestMode, shot = SelfTestArg(1), limit = SelfTestArg(2), music = _args.Contains("--music") },
                };
            case "songs":
                return _db.Songs(ToQuery(a));
            case "song":
                return _db.Song(Str(a, "id"));
            case "mostPlayed":
                // The defaults are the last 30 days and 8 songs.
                return _db.MostPlayed(Int(a, "days", 30), Int(a, "limit", 8)).Select(x => new { song = x.Song, plays = x.Count });
            case "playList":
            {
                // Playing requires a licence or an active trial. Listing songs does not.
                RequirePlayable();
                var list = _db.Songs(ToQuery(a));
                // When playing by mood, each song records the mood it was picked through.
                if (Long(a, "mood") is { } mood) foreach (var s in list) s.Via = mood;
                return Bool(a, "shuffle") ? Shuffle.Smart(list) : list;
            }
            case "blends":
                return _db.Blends();
            case "saveBlend":
                return _db.SaveBlend(ToBlend(a));
            case "deleteBlend":
                _db.DeleteBlend(Long(a, "id") ?? 0);
                return null;
            case "playBlend":
                RequirePlayable();
                return Shuffle.Blend(_db.BlendSongs(ToBlend(a)));
            case "blendCount":
                // Counts distinct song ids across all parts, so a song in two moods of the blend
                // counts once.
                return _db.BlendSongs(ToBlend(a)).SelectMany(p => p.Songs.Select(s => s.Id)).Distinct().Count();
            case "skipCheck":
            {
                var mood = Long(a, "mood");
                // True after three or more early skips of this song in this mood. Without a mood
                // it is false.
                return mood is { } moodId && _db.EarlySkips(Str(a, "id"), moodId) >= 3;
            }
            case "keepInMood":
                _db.KeepInMood(Str(a, "id"), Long(a, "mood") ?? 0);
                return null;
            case "lookup":
            {
                var text = Str(a, "text");
                // A video link is checked before a playlist link. A video already in the library
                // is returned without a network lookup.
                if (YouTube.VideoId(text) is { } vid)
                {
                    if (_db.Song(vid) is { } existing) return new { kind = "existing", song = existing };
                    var d = await YouTube.Lookup(vid);
                    // found is false when the lookup returned nothing. The title and channel are
                    // then empty, for the user to fill in.
                    return new { kind = "video", id = vid, title = d?.Title is { Length: > 0 } t ? t : "", channel = d?.Channel ?? "", embedBlocked = d?.EmbedBlocked ?? false, found = d != null };
                }
                if (YouTube.PlaylistId(text) is { } list) return new { kind = "playlist", id = list };
                throw new UserError("That is not a YouTube video or playlist link.");
            }
            case "addSong":
            {
                var song = new Song
                {
                    Id = Str(a, "id"), Title = Str(a, "title"), Channel = Str(a, "channel"),
                    Language = Str(a, "language"), Era = Str(a, "era"), Rating = Int(a, "rating"), Note = Str(a, "note"),
                    EmbedBlocked = Bool(a, "embedBlocked"),
                    Start = a.TryGetProperty("start", out var start) && start.ValueKind == JsonValueKind.Number ? start.GetDouble() : 0,
                    End = a.TryGetProperty("end", out var end) && end.ValueKind == JsonValueKind.Number ? end.GetDouble() : null,
                    Moods = Longs(a, "moods"),
                };
                // AddSong returning false means the id is already in the library.
                if (!_db.AddSong(song)) throw new UserError("That song is already in your library.");
                Send("library-changed");
                return _db.Song(song.Id);
            }
            case "updateSong":
            {
                var id = Str(a, "id");
                if (a.TryGetProperty("fields", out var f)) _db.UpdateSong(id, f);
                // Only the key's presence is checked here; the moods are read again by key, so an
                // empty array clears every mood.
                if (a.TryGetProperty("moods", out _)) _db.SetSongMoods(id, Longs(a, "moods"));
                // With quiet set, the change neither refreshes the interface nor stamps _changedAt
                // for auto-sync.
                if (!Bool(a, "quiet")) Send("library-changed");
                return _db.Song(id);
            }
            case "removeSong":
                _db.RemoveSong(Str(a, "id"));
                Send("library-changed");
                return null;
            case "addMood":
            {
                var mood = _db.AddMood(Str(a, "name"));
                Send("library-changed");
                return mood;
            }
            case "editMood":
                _db.RenameMood(Long(a, "id") ?? 0, Str(a, "name"), Str(a, "color") is { Length: > 0 } c ? c : null);
                Send("library-changed");
                return null;
            case "deleteMood":
                _db.DeleteMood(Long(a, "id") ?? 0);
                Send("library-changed");
                return null;
            case "recordPlay":
                // Recording a play sends no library-changed event, so it does not trigger a sync
                // by itself.
                _db.RecordPlay(Str(a, "id"), Bool(a, "skipped"), Long(a, "mood"));
                return null;

            case "setSetting":
                _db.SetSetting(Str(a, "key"), Str(a, "value"));
                // The theme setting is also applied to the browser profile, so native controls
                // follow it at once.
                if (Str(a, "key") == "theme") ApplyBrowserTheme(Str(a, "value"));
                return null;
            case "ytShow":
                // All four of x, y, w and h are required. A missing one throws, and the screen
                // gets the general error.
                ShowYouTubeAt(a.GetProperty("x").GetDouble(), a.GetProperty("y").GetDouble(), a.GetProperty("w").GetDouble(), a.GetProperty("h").GetDouble());
                return null;
            case "ytAccount":
                return new { signedIn = await YouTubeSignedIn() };
            case "ytSignIn":
                return new { signedIn = await OpenSignIn() };
            case "ytSignOut":
                await SignOutYouTube();
                return new { signedIn = await YouTubeSignedIn() };
            case "testYtCookie":
                // Self-test only: fakes the LOGIN_INFO cookie a real sign-in would leave.
                if (_selfTestMode.Length == 0) throw new UserError("Not available.");
                // Set through the interface view's cookie manager, which the YouTube view shares,
                // so YouTubeSignedIn sees it.
                _app.CoreWebView2.CookieManager.AddOrUpdateCookie(_app.CoreWebView2.CookieManager.CreateCookie("LOGIN_INFO", "selftest", ".youtube.com", "/"));
                return new { signedIn = await YouTubeSignedIn() };
            case "ytInfo":
                return YouTubeViewInfo();
            case "ytHide":
                _yt.Visibility = Visibility.Hidden;
                return null;
            case "ytNavigate":
            {
                var to = Str(a, "url");
                // Only absolute addresses whose host ends in youtube.com are opened.
                if (!Uri.TryCreate(to, UriKind.Absolute, out var u) || !u.Host.EndsWith("youtube.com")) throw new UserError("Only YouTube pages open here.");
                _yt.CoreWebView2.Navigate(to);
                return null;
            }
            case "ytBack":
                if (_yt.CanGoBack) _yt.GoBack();
                return null;
            case "ytAddCurrent":
                return await AddCurrentYouTubeVideo(Longs(a, "moods"));
            case "ytImport":
                await ImportPlaylist();
                return null;
            case "playOnYouTube":
                PlayOnWatchPage(Str(a, "id"), a.TryGetProperty("start", out var ps) && ps.ValueKind == JsonValueKind.Number ? ps.GetDouble() : 0, Bool(a, "blocked"));
                return null;
            case "ytPause":
                // Acts on the first video element of the current YouTube page. It does nothing if
                // there is none.
                await _yt.CoreWebView2.ExecuteScriptAsync("(() => { const v = document.querySelector('video'); if (v) v.pause(); })()");
                return null;
            case "ytToggle":
                await _yt.CoreWebView2.ExecuteScriptAsync("(() => { const v = document.querySelector('video'); if (v) v.paused ? v.play() : v.pause(); })()");
                return null;
            case "nowPlaying":
                UpdateNowPlaying(Str(a, "id"), Str(a, "title"), Str(a, "channel"), Bool(a, "playing"));
                return null;
            case "setCompact":
                SetCompact(Bool(a, "on"));
                // Returns the window's new state so the interface can lay itself out for it.
                return new { compact = _compact, width = this.ActualWidth, height = this.ActualHeight, onTop = Topmost };
            case "shortcuts":
                return ShortcutList();
            case "setShortcut":
                SetShortcut(Str(a, "action"), Str(a, "combo"));
                return ShortcutList();
            case "selfTestReport":
                // Lets the interface end a self-test it drove itself, with its own code and text.
                FinishSelfTest(Int(a, "code"), Str(a, "text"));
                return null;
            case "videoStats":
                return await VideoStats();
            case "log":
                Log.Write("screen: " + Str(a, "text"));
                return null;
            default:
                return await CallLicence(m, a);
        }
    }

    // ---- Licence ------------------------------------------------------------

    void InitLicence()
    {
        // A custom data folder without a dev server is a test run: no install count and no
        // update check against the real store.
        if (Paths.IsCustom && Environment.GetEnvironmentVariable("MOODLINE_DEV_SERVER") is not { Length: >0 })
            return;
        StartInstallCounting();
        // Runs off the UI thread. Licensing.Set and Send are then marshalled back through the
        // dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                // Checks the stored licence without using the network.
                var result = await Licensing.Client.RefreshAsync(allowNetwork: false);
                await Dispatcher.InvokeAsync(() => { Licensing.Set(result.Status); Send("licence", Licensing.Describe()); });
            }
            catch (Exception ex) { Log.Write("Licence check: " + ex.Message); }

            try
            {
                var update = await Licensing.Client.CheckForUpdateAsync();
                // A pending update is recorded only if the licence still covers updates.
                if (update.UpdateAvailable && update.Entitled)
                    await Dispatcher.InvokeAsync(() => { Licensing.PendingUpdate = update.Update; Send("licence", Licensing.Describe()); });
            }
            catch (Exception ex) { Log.Write("Update check: " + ex.Message); }
        });
    }

    void StartInstallCounting()
    {
        // Once 5 seconds after launch, then every hour.
        _ = Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(5)); await PingInstall(); });

        _pingTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _pingTimer.Tick += async (_, _) => await PingInstall();
        _pingTimer.Start();
    }

    async Task PingInstall()
    {
        var sent = await Licensing.Client.PingIfDueAsync();
        // Records the outcome for the ping self-test.
        _lastPing = sent ? "sent" : "not sent (not due, switched off, or the store could not be reached)";
        if (sent) Log.Write("Install count sent");
    }

    void RequirePlayable()
    {
        if (!Licensing.CanPlay) throw new UserError("Your trial has ended. Your library is all still here; enter a licence key to play again.");
    }

    async Task<object?> CallLicence(string m, JsonElement a)
    {
        switch (m)
        {
            case "licence":
                // Reloads the licence state before describing it.
                Licensing.Reload();
                return Licensing.Describe();
            case "activate":
            {
                var key = Str(a, "key").Trim();
                // An empty key is refused before anything is sent to the store.
                if (key.Length == 0) throw new UserError("Paste the licence key from your e-mail.");
                Mint.Client.ActivationResult result;
                try { result = await Licensing.Client.ActivateAsync(key); }
                catch (Mint.Client.MintUnreachableException) { throw new UserError("Could not reach the Bratavio store. Check the internet connection and try again."); }
                if (!result.Success) throw new UserError(result.Message);
                Licensing.Set(result.Status);
                Send("licence", Licensing.Describe());
                return Licensing.Describe();
            }
            case "deactivate":
            {
                bool ok;
                try { ok = await Licensing.Client.DeactivateAsync(); }
                catch (Mint.Client.MintUnreachableException) { throw new UserError("Could not reach the Bratavio store. Moving a licence needs the internet."); }
                if (!ok) throw new UserError("The store did not accept that. Try again in a moment.");
                // After deactivation the state is reloaded, while activation sets the returned
                // status directly.
                Licensing.Reload();
                Send("licence", Licensing.Describe());
                return Licensing.Describe();
            }
            case "checkUpdate":
            {
                Mint.Client.UpdateCheck result;
                try { result = await Licensing.Client.CheckForUpdateAsync(); }
                catch (Mint.Client.MintUnreachableException) { throw new UserError("Could not reach the Bratavio store."); }
                // Cleared when there is nothing to install or the licence does not cover it, so
                // installUpdate then refuses.
                Licensing.PendingUpdate = result.UpdateAvailable && result.Entitled ? result.Update : null;
                return new
                {
                    latest = result.LatestVersion,
                    current = Licensing.Version,
                    entitled = result.Entitled,
                    message = result.UpdateAvailable
                        ? result.Entitled ? $"Version {result.LatestVersion} is ready to install." : $"Version {result.LatestVersion} is out, but your licence's updates have ended."
                        : "You have the latest version.",
                    licence = Licensing.Describe(),
                };
            }
            case "installUpdate":
            {
                var update = Licensing.PendingUpdate ?? throw new UserError("No update is waiting.");
                var file = await Licensing.Client.DownloadUpdateAsync(update);
                // Starts the installer with silent arguments, then closes the window so the
                // installer can replace the program.
                Licensing.Client.LaunchInstaller(file, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", false);
                Close();
                return null;
            }
            case "installCounting":
                return Licensing.Client.IsInstallCountingEnabled;
            case "setInstallCounting":
                Licensing.Client.SetInstallCountingEnabled(Bool(a, "on"));
                return Licensing.Client.IsInstallCountingEnabled;
            case "openUrl":
            {
                // Only ever the store, never an arbitrary address handed over by the screen.
                var url = Str(a, "url");
                // Accepted only if the address starts with the store address followed by "/",
                // ignoring case, or equals the privacy address exactly. The bare store address
                // without a path is refused.
                if (!url.StartsWith(Licensing.ServerUrl + "/", StringComparison.OrdinalIgnoreCase) && url != Licensing.PrivacyUrl)
                    throw new UserError("That link cannot be opened.");
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return null;
            }
            default:
                return await CallSync(m, a);
        }
    }

    // ---- The YouTube site ---------------------------------------------------

    /// <summary>Google's sign-in in a window of its own. The YouTube half is hidden meanwhile.</summary>
    internal async Task<bool> OpenSignIn()
    {
        // Without an environment, or while a sign-in window is already open, this only reports the
        // current state.
        if (_env == null || _signingIn) return await YouTubeSignedIn();
        _signingIn = true;
        // The YouTube view is shown again afterwards only if it was visible before. The finally
        // block does this even if the window throws.
        bool ytWasShown = _yt.Visibility == Visibility.Visible;
        _yt.Visibility = Visibility.Hidden;
        try
        {
            var window = new SignInWindow(_env, this);
            // Blocks in a modal loop until the sign-in window closes.
            window.ShowDialog();
            // The window's own result is used when it reports success. Otherwise the shared
            // cookies are checked.
            bool signedIn = window.SignedIn || await YouTubeSignedIn();
            Log.Write("YouTube sign-in window closed, signed in: " + signedIn);
            // After a sign-in, YouTube is reloaded so the view shows the signed-in page.
            if (signedIn) _yt.CoreWebView2.Navigate(YouTubeHome);
            Send("yt-account", new { signedIn });
            return signedIn;
        }
        finally
        {
            _signingIn = false;
            if (ytWasShown) _yt.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// False until the interface view exists. The check uses its cookies, which the YouTube view
    /// shares.
    /// </summary>
    internal async Task<bool> YouTubeSignedIn() => _app.CoreWebView2 != null && await SignInWindow.IsSignedIn(_app.CoreWebView2);

    internal async Task SignOutYouTube()
    {
        // Deletes every cookie in the shared profile, not only YouTube's.
        _app.CoreWebView2.CookieManager.DeleteAllCookies();
        _yt.CoreWebView2.Navigate(YouTubeHome);
        // The result is checked 300 ms after navigating home.
        await Task.Delay(300);
        var stillSignedIn = await YouTubeSignedIn();
        Log.Write("Signed out of YouTube, still signed in: " + stillSignedIn);
        Send("yt-account", new { signedIn = stillSignedIn });
    }

    /// <summary>Puts the YouTube half exactly on the screen's player area.</summary>
    void ShowYouTubeAt(double x, double y, double w, double h)
    {
        // The view is aligned top-left, so the margin places it at x, y in the window.
        _yt.Margin = new Thickness(x, y, 0, 0);
        // Width and height are kept at least 1, so a zero-sized area from the screen still gives a
        // valid size.
        _yt.Width = Math.Max(1, w);
        _yt.Height = Math.Max(1, h);
        _yt.Visibility = Visibility.Visible;
        // With no size or move, and inserting after a null handle, this only raises the view's
        // native window to the top of its siblings, above the interface.
        if (_yt.Handle != IntPtr.Zero) SetWindowPos(_yt.Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);
    [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    const int WM_HOTKEY = 0x0312;
    const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;
    const uint GW_HWNDPREV = 3;
    const double CompactWidth = 420, CompactHeight = 430;

    Rect _normalBounds;
    WindowState _normalState;
    bool _compact;
    Windows.Media.SystemMediaTransportControls? _smtc;
    string _nowId = "";
    WinForms.NotifyIcon? _tray;
    WinForms.ToolStripMenuItem? _trayNow, _trayToggle, _trayCompact;
    readonly Dictionary<string, string> _shortcutProblem = new();
    HwndSource? _hwnd;

    /// <summary>
    /// Whether the YouTube half is ordered above the interface in the window stack.
    /// </summary>
    bool YouTubeOnTop()
    {
        // Walks from the interface's window towards the top of the z-order. The YouTube view is on
        // top if it turns up on the way.
        for (var w = GetWindow(_app.Handle, GW_HWNDPREV); w != IntPtr.Zero; w = GetWindow(w, GW_HWNDPREV))
            if (w == _yt.Handle) return true;
        return false;
    }

    /// <summary>A window rendered to a PNG through PrintWindow. Self-test only.</summary>
    static void SaveWindowPicture(Window window, string file)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Scales from WPF units to device pixels. At 150% scaling, a 1400 × 860 window gives a
        // 2100 × 1290 bitmap.
        double scale = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        using var bmp = new System.Drawing.Bitmap((int)(window.ActualWidth * scale), (int)(window.ActualHeight * scale));
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            // The device context is released before the bitmap is saved, which is why the Graphics
            // is closed in its own block first.
            var dc = g.GetHdc();
            PrintWindow(hwnd, dc, 2);
            g.ReleaseHdc(dc);
        }
        bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
    }

    string YouTubeViewInfo()
    {
        var h = _yt.Handle;
        // A one-line diagnostic for self-test logs. It reports "none" when the view has no native
        // window yet.
        return $"visibility={_yt.Visibility} margin={_yt.Margin} size={_yt.Width}x{_yt.Height} actual={_yt.ActualWidth:0}x{_yt.ActualHeight:0} " +
               $"hwnd={(h == IntPtr.Zero ? "none" : "yes")} shown={IsWindowVisible(h)} onTop={YouTubeOnTop()} source={_yt.CoreWebView2?.Source}";
    }

    /// <summary>
    /// The browser's own colour scheme. Without this every native control in this WebView
    /// (form fields, the always-on scrollbars) follows whatever Windows itself happens to be set
    /// to, which is not necessarily what Moodline's own theme setting says.
    /// </summary>
    internal void ApplyBrowserTheme(string theme)
    {
        // Before Init has created the interface view there is nothing to apply. Init then applies
        // the saved theme itself.
        if (_app.CoreWebView2 == null) return;
        // Any value other than "light" or "system" gives the dark scheme.
        _app.CoreWebView2.Profile.PreferredColorScheme = theme switch
        {
            "light" => CoreWebView2PreferredColorScheme.Light,
            "system" => CoreWebView2PreferredColorScheme.Auto,
            _ => CoreWebView2PreferredColorScheme.Dark,
        };
    }
}
