/*
 * Runs the YouTube half of the window and the platform features around it, reporting back to the
 * web interface through Send. Page changes in the YouTube view feed OnYouTubeAddress, and messages
 * posted by injected scripts feed OnYouTubeMessage. A playlist import sets _importAfterLoad,
 * navigates to the playlist page, and lets OnYouTubeLoaded inject ImportScript; the script posts
 * its rows back, and OnPlaylistItems stores them. Playback on the watch page works the same way:
 * PlayOnWatchPage sets _watchId and HookWatchPageEnd's listener reports the end. Self-test modes,
 * compact mode, media controls, tray, global hotkeys and home-network sync also live here, sharing
 * fields such as _watchId, _changedAt, _compact and _smtc.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Mint.Client;
using WinForms = System.Windows.Forms;

namespace Moodline;

public sealed partial class MainWindow
{
    // ---- YouTube pages ------------------------------------------------------
    //
    // One WebView2 for all of YouTube, from playlist import through watching; every change of
    // address or title is reported to the interface.

    void OnYouTubeAddress()
    {
        // An empty or relative address fails to parse and leaves u null, so watch, list and
        // playlistPage below all come out null or false and the page is reported as "other".
        Uri.TryCreate(_yt.CoreWebView2?.Source ?? "", UriKind.Absolute, out var u);
        // The video id is taken only on the /watch path. A video address on any other path yields
        // no id and is not treated as an open video.
        var watch = u != null && u.AbsolutePath == "/watch" ? YouTube.Query(u, "v") : null;
        var list = u != null ? YouTube.Query(u, "list") : null;
        // Strips a leading notification count and a trailing site suffix from the tab title, so
        // "(3) Song name - YouTube" becomes "Song name".
        var title = Regex.Replace(_yt.CoreWebView2?.DocumentTitle ?? "", @"^\(\d+\)\s*|\s*-\s*YouTube$", "");
        // A watch page inside a playlist is reported as "video" and still carries the list id in
        // playlist. "playlist" is chosen only when there is no valid video id.
        var videoOpen = YouTube.IsVideoId(watch);
        Send("yt-page", new
        {
            kind = videoOpen ? "video" : !string.IsNullOrEmpty(list) ? "playlist" : "other",
            id = videoOpen ? watch : null,
            title,
            inLibrary = videoOpen && _db.HasSong(watch!),
            playlist = list,
            playlistPage = u?.AbsolutePath == "/playlist",
            canGoBack = _yt.CanGoBack,
        });
        // This runs on every address, history and title change, so it can fire several times per
        // navigation. Clearing _watchId on the first mismatch makes yt-watch-left go out only
        // once. Going to a page with no video at all also counts as leaving.
        if (_watchId != null && watch != _watchId)
        {
            // The watch page was left, so playback goes back to the interface.
            _watchId = null;
            Send("yt-watch-left");
        }
    }

    async Task OnYouTubeLoaded()
    {
        // The flag is cleared before the delay. A second NavigationCompleted during the 2.5 second
        // wait then cannot start a second import.
        if (_importAfterLoad && (_yt.CoreWebView2.Source ?? "").Contains("/playlist"))
        {
            _importAfterLoad = false;
            await Task.Delay(2500);     // let YouTube render before reading it
            await RunImportScript();
        }
        // Re-injected after every completed navigation while a watch is active. The script's
        // marker on the video element keeps one element from getting two listeners.
        if (_watchId != null) await HookWatchPageEnd();
    }

    void OnYouTubeMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only YouTube's own pages.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src) || !src.Host.EndsWith("youtube.com")) return;
        // The message must be JSON with a string "type". Unknown types fall through the switch and
        // are ignored.
        using var msg = JsonDocument.Parse(e.WebMessageAsJson);
        var type = msg.RootElement.GetProperty("type").GetString();
        switch (type)
        {
            case "ended":
                // An "ended" report counts only while a watch started by PlayOnWatchPage is
                // active. Videos the user opened by hand are not reported.
                if (_watchId != null)
                {
                    Log.Write("Watch page ended");
                    Send("yt-ended", new { id = _watchId });
                }
                break;
            case "playlist":
                OnPlaylistItems(msg.RootElement.GetProperty("items"));
                break;
            case "playlist-error":
                Send("toast", new { text = "Could not read the playlist: " + msg.RootElement.GetProperty("message").GetString() });
                // A count of -1 makes a playlist self-test finish with a failure code. Outside
                // that mode the call does nothing.
                SelfTestPlaylist(-1);
                break;
        }
    }

    // ---- Adding from inside YouTube ----------------------------------------

    async Task<object?> AddCurrentYouTubeVideo(List<long> moods)
    {
        // An unparsable address returns null rather than an error. Only a missing or invalid video
        // id becomes a UserError for the user.
        if (!Uri.TryCreate(_yt.CoreWebView2.Source, UriKind.Absolute, out var u)) return null;
        var id = YouTube.Query(u, "v"); // null for a playlist page
        if (!YouTube.IsVideoId(id)) throw new UserError("Open a video first.");
        if (_db.HasSong(id!)) throw new UserError("That song is already in your library.");
        // Lookup may come back null or without a title. In that case the page title is used,
        // cleaned with the same pattern as in OnYouTubeAddress, and the bare id is the last
        // fallback.
        var details = await YouTube.Lookup(id!);
        var title = details?.Title;
        if (string.IsNullOrWhiteSpace(title))
            title = Regex.Replace(_yt.CoreWebView2.DocumentTitle ?? id!, @"^\(\d+\)\s*|\s*-\s*YouTube$", "");
        // Channel defaults to empty and EmbedBlocked to false when the lookup found nothing.
        _db.AddSong(new Song { Id = id!, Title = title!, Channel = details?.Channel ?? "", EmbedBlocked = details?.EmbedBlocked ?? false, Moods = moods });
        Send("library-changed");
        // Reports the page again so the interface sees inLibrary turn true for the open video.
        OnYouTubeAddress();
        return _db.Song(id!);
    }

    // ---- Importing a YouTube playlist --------------------------------------

    /// YouTube loads playlist rows as you scroll, so the importer scrolls to the bottom several
    /// times until nothing new appears. A playlist row appears in two layouts, and a playlist
    /// page also has suggestion panes full of other videos further down, so rows are only taken
    /// where the link carries THIS playlist's id.
    const string ImportScript = @"(async () => {
  try {
    // YouTube shows playlist rows in two layouts (older ytd-playlist-video-renderer, newer yt-lockup-view-model).
    // Only rows whose link carries this playlist's id count, so suggestions elsewhere on the page are ignored.
    const list = new URL(location.href).searchParams.get('list');
    const rows = () => [...document.querySelectorAll('ytd-playlist-video-renderer, yt-lockup-view-model')]
      .filter(r => { const a = r.querySelector('a[href*=""/watch?v=""]'); return a && new URL(a.href, location.href).searchParams.get('list') === list; });
    let last = -1, same = 0;
    for (let i = 0; i < 120 && same < 3; i++) {
      const n = rows().length;
      same = (n === last) ? same + 1 : 0;
      last = n;
      window.scrollTo(0, document.documentElement.scrollHeight);
      await new Promise(r => setTimeout(r, 900));
    }
    const seen = new Set();
    const items = rows().map(r => {
      const a = r.querySelector('a#video-title') || r.querySelector('a.ytLockupMetadataViewModelTitle') || r.querySelector('a[href*=""/watch?v=""]');
      const id = new URL(a.href, location.href).searchParams.get('v');
      if (!id || seen.has(id)) return null;
      seen.add(id);
      const h3 = r.querySelector('h3');
      const title = (a.getAttribute('title') || (h3 && h3.getAttribute('title')) || a.textContent || '').trim();
      const ch = r.querySelector('ytd-channel-name a, a[href^=""/@""], a[href^=""/channel/""]');
      return { id, title, channel: ch ? ch.textContent.trim() : '' };
    }).filter(Boolean);
    window.scrollTo(0, 0);
    chrome.webview.postMessage({ type: 'playlist', items });
  } catch (e) {
    chrome.webview.postMessage({ type: 'playlist-error', message: String(e) });
  }
})();";

    /// <summary>
    /// A video page opened from a playlist still carries the list id. Such a page is first sent to
    /// the playlist page, because the script can only read rows there.
    /// </summary>
    async Task ImportPlaylist()
    {
        if (!Uri.TryCreate(_yt.CoreWebView2.Source, UriKind.Absolute, out var u)) return;
        var list = YouTube.Query(u, "list");
        if (string.IsNullOrEmpty(list)) throw new UserError("Open a YouTube playlist first.");
        if (u.AbsolutePath != "/playlist")
        {
            // The import continues in OnYouTubeLoaded once the playlist page finishes loading.
            // This call returns before anything is read.
            _importAfterLoad = true;
            // The list id is escaped because it comes straight from the current address.
            _yt.CoreWebView2.Navigate("https://www.youtube.com/playlist?list=" + Uri.EscapeDataString(list));
            Send("toast", new { text = "Opening the playlist page to import it…" });
            return;
        }
        await RunImportScript();
    }

    async Task RunImportScript()
    {
        Send("toast", new { text = "Reading the playlist… long playlists take a little while." });
        // The script answers later through chrome.webview.postMessage, handled by
        // OnYouTubeMessage. The return value of this call is not used.
        await _yt.CoreWebView2.ExecuteScriptAsync(ImportScript);
    }

    void OnPlaylistItems(JsonElement items)
    {
        int added = 0, already = 0;
        // In the playlist self-test, rows are counted but never written, so the test leaves the
        // library as it was.
        var selfTest = _selfTestMode == "--selftest-playlist";
        foreach (var it in items.EnumerateArray())
        {
            var id = it.GetProperty("id").GetString();
            // Rows with an invalid id are skipped and counted in neither total.
            if (!YouTube.IsVideoId(id)) continue;
            // A song already in the library counts as already and is left untouched. The script
            // has already removed duplicates within the playlist itself.
            if (_db.HasSong(id!)) { already++; continue; }
            // A missing title falls back to the id and a missing channel to empty.
            if (!selfTest) _db.AddSong(new Song { Id = id!, Title = it.GetProperty("title").GetString() ?? id!, Channel = it.GetProperty("channel").GetString() ?? "" });
            added++;
        }
        Log.Write($"Playlist import: {added} new, {already} already there");
        // Sent even when nothing was added. Because it goes through Send, it also stamps
        // _changedAt for the next auto-sync.
        Send("library-changed");
        Send("imported", new { added, already });
        // In the playlist self-test, an empty playlist (0 + 0) finishes as a failure.
        SelfTestPlaylist(added + already);
    }

    void PlayOnWatchPage(string id, double start, bool blocked)
    {
        // Ids that are not valid video ids are dropped silently. This also keeps the address built
        // below free of anything but an id.
        if (!YouTube.IsVideoId(id)) return;
        if (blocked)
        {
            // Records on the song that embedding is blocked, passing UpdateSong a one-field JSON
            // object, so later plays can go straight to the watch page.
            using var doc = JsonDocument.Parse("""{"embedBlocked":true}""");
            _db.UpdateSong(id, doc.RootElement);
        }
        // Set before navigating, so the address change this causes does not count as leaving the
        // watch page in OnYouTubeAddress.
        _watchId = id;
        // The start is truncated to whole seconds: 83.7 gives "&t=83s". Zero or a negative start
        // adds nothing.
        var startParam = start > 0 ? "&t=" + (int)start + "s" : "";
        _yt.CoreWebView2.Navigate("https://www.youtube.com/watch?v=" + id + startParam);
        Send("show-youtube");
    }

    /// <summary>
    /// The injected script polls every 500 ms until a video element exists. The ended listener then
    /// posts the "ended" message that OnYouTubeMessage turns into yt-ended.
    /// </summary>
    async Task HookWatchPageEnd()
    {
        // The watch page reports when the video ends.
        await _yt.CoreWebView2.ExecuteScriptAsync(@"(() => {
  const hook = () => {
    const v = document.querySelector('video.html5-main-video') || document.querySelector('video');
    if (!v) { setTimeout(hook, 500); return; }
    if (v.__moodline) return;
    v.__moodline = true;
    v.addEventListener('ended', () => chrome.webview.postMessage({ type: 'ended' }));
  };
  hook();
})();");
    }

    // ---- Self test ----------------------------------------------------------

    /// <summary>Video size, frame counts and player size of the embedded player.</summary>
    async Task<string> VideoStats()
    {
        // _ytFrame is the last frame created inside the interface view, set in Init. The stats
        // come from the player embedded there, not from the YouTube view.
        if (_ytFrame == null) return "no frame";
        try
        {
            // The script returns a single line such as "1280x720 frames=900 dropped=3
            // player=640x360", or "no video" when no video element exists.
            var json = await _ytFrame.ExecuteScriptAsync(@"(() => { const v = document.querySelector('video'); if (!v) return 'no video';
  const q = v.getVideoPlaybackQuality();
  return `${v.videoWidth}x${v.videoHeight} frames=${q.totalVideoFrames} dropped=${q.droppedVideoFrames} player=${v.clientWidth}x${v.clientHeight}`; })()");
            // ExecuteScriptAsync hands back the result as JSON, so a returned string arrives
            // quoted and is deserialized to plain text.
            return JsonSerializer.Deserialize<string>(json) ?? "";
        }
        catch (Exception ex) { return "error " + ex.Message; }
    }

    void StartSelfTest()
    {
        // Without a --selftest flag this is a normal run and nothing here starts.
        if (_selfTestMode.Length == 0) return;
        // A self-test must always end, even when a window waits forever for input no one will give it.
        var guard = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_selfTestMode == "--selftest-playlist" ? 120 : 150) };
        // Exit code 3 marks a timeout, apart from 0 for a pass and 2 for a failure.
        guard.Tick += (_, _) => FinishSelfTest(3, "TIMEOUT");
        guard.Start();

        switch (_selfTestMode)
        {
            case "--selftest-playlist":
                _importAfterLoad = true;   // the script can only be injected on the playlist page
                // The value after the mode flag is the playlist address to open.
                _yt.CoreWebView2.Navigate(SelfTestArg(1));
                break;
            case "--selftest-shot":
                // Renders the interface straight to a PNG and quits. The optional second value is
                // handed to the interface's selfTestGo first, used to open an actual dialog.
                bool once = false;
                // NavigationCompleted fires for every navigation of the interface view. The once
                // flag makes the shot happen only after the first load.
                _app.CoreWebView2.NavigationCompleted += async (_, _) =>
                {
                    if (once) return; once = true;
                    await Task.Delay(1500);
                    var act = SelfTestArg(2);
                    // A second value starting with "--" is another flag, not an action, so it is
                    // not handed to the interface.
                    if (act.Length > 0 && !act.StartsWith("--"))
                        await _app.CoreWebView2.ExecuteScriptAsync("window.selfTestGo && selfTestGo(" + JsonSerializer.Serialize(act) + ")");
                    await Task.Delay(3500);
                    // The PNG file is closed before the optional window picture is taken, and
                    // before the test ends.
                    using (var f = File.Create(SelfTestArg(1))) await _app.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, f);
                    // Second opinion: the whole window, through PrintWindow.
                    if (_args.Contains("--window")) SaveWindowPicture(Path.ChangeExtension(SelfTestArg(1), null) + "-window.png");
                    Log.Write("yt view: " + YouTubeViewInfo());
                    FinishSelfTest(0, "SHOT " + SelfTestArg(1));
                };
                break;
            case "--selftest-licence":
                // Activation, re-check and deactivation against the store.
                _ = Task.Run(async () =>
                {
                    var lines = new List<string>();
                    // Each check adds one line such as "PASS wrong key refused" plus the optional
                    // detail.
                    void ok(string n, bool ok, string x = "") => lines.Add((ok ? "PASS" : "FAIL") + " " + n + (x.Length > 0 ? " " + x : ""));
                    try
                    {
                        var store = "https://bratavioapps.com";
                        ok("practice store", store.Contains("localhost"), store);

                        var before = Licensing.Client.GetStatus();
                        ok("trial before activation", before.State == LicenceState.Trial, Licensing.Label(before));

                        // A key in the expected shape that should never activate. The step passes
                        // only if activation fails.
                        var wrong = await Licensing.Client.ActivateAsync("MINT-AAAAA-AAAAA-AAAAA-AAAAA-AAAAA");
                        ok("wrong key refused", !wrong.Success, wrong.Message);

                        // The value after the mode flag names a file holding the real key.
                        // Surrounding whitespace is trimmed.
                        var realKey = File.ReadAllText(SelfTestArg(1)).Trim();
                        var activated = await Licensing.Client.ActivateAsync(realKey);
                        ok("real key activates", activated.Success && activated.Status.State == LicenceState.Licensed, activated.Message);
                        // The new status is handed to Licensing before CanPlay is checked on the
                        // next line.
                        Licensing.Set(activated.Status);
                        ok("licensed status", Licensing.CanPlay && Licensing.Client.GetStatus().State == LicenceState.Licensed);

                        var checkResult = await Licensing.Client.RefreshAsync(allowNetwork: true);
                        ok("re-check with the store", checkResult.Outcome == CheckOutcome.Verified, checkResult.Outcome.ToString());

                        var moved = await Licensing.Client.DeactivateAsync();
                        ok("deactivate", moved);
                        ok("back to trial", Licensing.Client.GetStatus().State == LicenceState.Trial);
                    }
                    catch (Exception ex)
                    {
                        // An exception stops the remaining steps. It adds one FAIL line, so the
                        // run is reported as failed.
                        lines.Add("FAIL exception " + ex.Message);
                    }
                    // Any FAIL gives exit code 2. For example, seven lines with one failure report
                    // "LICENCE 6/7 passed".
                    var failed = lines.Count(l => l.StartsWith("FAIL"));
                    Dispatcher.Invoke(() => FinishSelfTest(failed > 0 ? 2 : 0, $"LICENCE {lines.Count - failed}/{lines.Count} passed\n" + string.Join("\n", lines)));
                });
                break;
            case "--selftest-signin":
                _app.CoreWebView2.NavigationCompleted += async (_, _) =>
                {
                    await Task.Delay(2000);

                    // Sending the YouTube half to Google's sign-in page must open the sign-in
                    // window instead and leave the half on YouTube.
                    _yt.CoreWebView2.Navigate(SignInWindow.SignInUrl);
                    // Nine seconds gives the sign-in window time to open before the window list is
                    // searched.
                    await Task.Delay(9000);
                    var dialog = Application.Current.Windows.OfType<SignInWindow>().FirstOrDefault();
                    // The YouTube view must not have reached the sign-in host, or the cancel in
                    // NavigationStarting did not take effect.
                    bool stayed = !(_yt.CoreWebView2.Source ?? "").Contains("accounts.google.com");
                    if (dialog != null)
                    {
                        SaveWindowPicture(dialog, SelfTestArg(1));
                        dialog.Close();
                    }
                    // Passes only if the sign-in window opened and the YouTube view stayed on
                    // YouTube.
                    FinishSelfTest(dialog != null && stayed ? 0 : 2, $"SIGNIN window={dialog != null} ytViewStayedOnYouTube={stayed}");
                };
                break;
            case "--selftest-ping":
            {
                // Let the startup ping finish first, then report what actually happened.
                var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                // The startup ping runs five seconds after launch, so after 20 seconds _lastPing
                // holds its outcome. If InitLicence skipped install counting, it still reads "not
                // yet" and the test fails.
                wait.Tick += (_, _) =>
                {
                    wait.Stop();
                    FinishSelfTest(_lastPing == "sent" ? 0 : 2, $"PING {_lastPing} id={(Licensing.Client.IsInstallCountingEnabled ? "on" : "off")}");
                };
                wait.Start();
                break;
            }
            case "--selftest-sync":
                // The LAN sync protocol, run by SyncTest against the data folder.
                _ = Task.Run(async () =>
                {
                    // SyncTest supplies both the exit code and the report text.
                    var (code, text) = await SyncTest.Run(Paths.DataDir);
                    Dispatcher.Invoke(() => FinishSelfTest(code, text));
                });
                break;
        }
    }

    void SaveWindowPicture(string file) => SaveWindowPicture(this, file);

    void SelfTestPlaylist(int count)
    {
        // Acts only in the playlist self-test. Any other run ignores the count.
        if (_selfTestMode == "--selftest-playlist")
            FinishSelfTest(count > 0 ? 0 : 2, $"PLAYLIST {count} items");
    }

    void FinishSelfTest(int code, string result)
    {
        Log.Write("SELFTEST " + result);
        // Each self-test overwrites selftest.txt in the data folder with its result. A caller can
        // read the outcome there as well as from the exit code.
        File.WriteAllText(Path.Combine(Paths.DataDir, "selftest.txt"), result);
        Application.Current.Shutdown(code);
    }

    string SelfTestArg(int offset)
    {
        // Values are read by position after the mode flag. With "--selftest-shot out.png
        // settings", offset 1 gives "out.png" and offset 2 gives "settings". A missing value gives
        // "".
        var i = Array.IndexOf(_args, _selfTestMode);
        return i >= 0 && _args.Length > i + offset ? _args[i + offset] : "";
    }

    // ---- The small player window --------------------------------------------

    void SetCompact(bool on)
    {
        // Asking for the current mode again does nothing. Without this check, a second "on" would
        // overwrite the saved normal bounds with the compact ones.
        if (on == _compact) return;
        _compact = on;
        if (on)
        {
            _normalState = WindowState;
            // A maximised or minimised window is put back to normal first, so the bounds saved
            // next and the size set below apply to a normal window.
            if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
            _normalBounds = new Rect(Left, Top, Width, Height);
            // The minimums are lowered before the size is set. Otherwise the normal minimum of
            // 1080 x 640 would hold the window above the compact 420 x 430.
            MinWidth = 400; MinHeight = 400;
            Width = CompactWidth; Height = CompactHeight;
            var area = SystemParameters.WorkArea;
            // Docks the window 16 px from the bottom-right of the work area. With a 1920 x 1040
            // work area, Left = 1920 − 420 − 16 = 1484 and Top = 1040 − 430 − 16 = 594.
            Left = area.Right - Width - 16;
            Top = area.Bottom - Height - 16;
            Topmost = true;
        }
        else
        {
            Topmost = false;
            // These minimums match the ones set in the constructor.
            MinWidth = 1080; MinHeight = 640;
            Left = _normalBounds.Left; Top = _normalBounds.Top;
            Width = _normalBounds.Width; Height = _normalBounds.Height;
            // A window that was minimised before going compact comes back as normal, so it is
            // visible when compact mode ends.
            WindowState = _normalState == WindowState.Minimized ? WindowState.Normal : _normalState;
        }
        // Keeps the tray menu's check mark in step however compact mode was changed.
        if (_trayCompact != null) _trayCompact.Checked = on;
        Send("compact", new { on });
    }

    // ---- System media transport controls ------------------------------------

    void InitMediaControls()
    {
        try
        {
            // Needs the window's native handle, which exists only after the window is loaded. That
            // is why Init calls this after Loaded.
            var handle = new WindowInteropHelper(this).Handle;
            _smtc = Windows.Media.SystemMediaTransportControlsInterop.GetForWindow(handle);
            _smtc.IsEnabled = true;
            _smtc.IsPlayEnabled = _smtc.IsPauseEnabled = _smtc.IsNextEnabled = _smtc.IsPreviousEnabled = true;
            // Starts as Closed. UpdateNowPlaying changes the status once something plays.
            _smtc.PlaybackStatus = Windows.Media.MediaPlaybackStatus.Closed;
            _smtc.ButtonPressed += (_, e) =>
            {
                // Only the four enabled buttons are mapped. Any other button yields null and is
                // ignored.
                var action = e.Button switch
                {
                    Windows.Media.SystemMediaTransportControlsButton.Play => "play",
                    Windows.Media.SystemMediaTransportControlsButton.Pause => "pause",
                    Windows.Media.SystemMediaTransportControlsButton.Next => "next",
                    Windows.Media.SystemMediaTransportControlsButton.Previous => "prev",
                    _ => null,
                };
                // Sent through the dispatcher because Send posts to the WebView2, which belongs to
                // the UI thread.
                if (action != null) Dispatcher.BeginInvoke(() => Send("media", new { action }));
            };
        }
        catch (Exception ex)
        {
            Log.Write("Media controls unavailable: " + ex.Message);
            // A null _smtc turns off UpdateNowPlaying's media part. It also makes the "state" call
            // report media as false.
            _smtc = null;
        }
    }

    void UpdateNowPlaying(string id, string title, string channel, bool playing)
    {
        if (_tray != null)
        {
            // Tray text is kept within 63 characters: a longer tip keeps 62 and adds "…".
            var tip = string.IsNullOrEmpty(title) ? "Moodline" : "Moodline · " + title;
            _tray.Text = tip.Length > 63 ? tip[..62] + "…" : tip;
            // The menu's now-playing line is cut the same way at 50 characters: 49 plus "…".
            _trayNow!.Text = string.IsNullOrEmpty(title) ? "Nothing playing" : title.Length > 50 ? title[..49] + "…" : title;
            _trayToggle!.Text = playing ? "Pause" : "Play";
        }
        if (_smtc == null) return;
        try
        {
            // An empty id means nothing is playing, so the system controls show Closed and the
            // metadata is left as it was.
            if (string.IsNullOrEmpty(id))
            {
                _smtc.PlaybackStatus = Windows.Media.MediaPlaybackStatus.Closed;
                return;
            }
            // Title, artist and thumbnail are rebuilt only when the song changes. Play and pause
            // calls for the same song update just the status below.
            if (id != _nowId)
            {
                _nowId = id;
                var u = _smtc.DisplayUpdater;
                u.ClearAll();
                u.Type = Windows.Media.MediaPlaybackType.Music;
                u.MusicProperties.Title = title;
                u.MusicProperties.Artist = channel;
                // A thumbnail is added only for valid video ids, since the image address is built
                // from the id.
                if (YouTube.IsVideoId(id))
                    u.Thumbnail = Windows.Storage.Streams.RandomAccessStreamReference.CreateFromUri(new Uri("https://i.ytimg.com/vi/" + id + "/hqdefault.jpg"));
                u.Update();
            }
            _smtc.PlaybackStatus = playing ? Windows.Media.MediaPlaybackStatus.Playing : Windows.Media.MediaPlaybackStatus.Paused;
        }
        catch (Exception ex) { Log.Write("Media controls update: " + ex.Message); }
    }

    // ---- Tray ---------------------------------------------------------------

    void InitTray()
    {
        var menu = new WinForms.ContextMenuStrip();
        _trayNow = new WinForms.ToolStripMenuItem("Nothing playing") { Enabled = false };
        // The toggle item sends "toggle" rather than play or pause. The interface decides which
        // applies, and UpdateNowPlaying renames the item.
        _trayToggle = new WinForms.ToolStripMenuItem("Play", null, (_, _) => Send("media", new { action = "toggle" }));
        // Deferred through the dispatcher. SetCompact reads _compact at that time and flips it.
        _trayCompact = new WinForms.ToolStripMenuItem("Compact player", null, (_, _) => Dispatcher.BeginInvoke(() => SetCompact(!_compact)));
        menu.Items.Add(_trayNow);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(_trayToggle);
        menu.Items.Add(new WinForms.ToolStripMenuItem("Next", null, (_, _) => Send("media", new { action = "next" })));
        menu.Items.Add(new WinForms.ToolStripMenuItem("Previous", null, (_, _) => Send("media", new { action = "prev" })));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(new WinForms.ToolStripMenuItem("Show Moodline", null, (_, _) => Dispatcher.BeginInvoke(ShowFromTray)));
        menu.Items.Add(_trayCompact);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // Close raises the Closed handler set in the constructor, which removes the tray icon and
        // the hotkeys.
        menu.Items.Add(new WinForms.ToolStripMenuItem("Quit Moodline", null, (_, _) => Dispatcher.BeginInvoke(Close)));

        _tray = new WinForms.NotifyIcon
        {
            Text = "Moodline",
            Icon = AppIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Only a left click restores the window. The right button is left to the context menu.
        _tray.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) Dispatcher.BeginInvoke(ShowFromTray); };
    }

    internal void ShowFromTray()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
    }

    static System.Drawing.Icon AppIcon()
    {
        // The program's own icon if this exe has one, one drawn here if not, so the tray is
        // never blank whatever the build produced.
        try
        {
            // ProcessPath can be null, in which case the drawn icon is used.
            if (Environment.ProcessPath is { } path)
            {
                var own = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (own != null) return own;
            }
        }
        catch { }

        // The fallback is a 32 × 32 disc of four coloured quarters with a white centre.
        using var bitmap = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var colours = new[] { "#4f6d8a", "#c46a3c", "#2f8f7a", "#9a7b2f" };
            for (int i = 0; i < 4; i++)
            {
                using var brush = new System.Drawing.SolidBrush(System.Drawing.ColorTranslator.FromHtml(colours[i]));
                // Each quarter starts at −90° (straight up) plus 90° per step and sweeps 90°,
                // going clockwise from the top.
                g.FillPie(brush, 1, 1, 30, 30, -90 + i * 90, 90);
            }
            using var dot = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            // A 10 px circle at 11,11 sits centred at 16,16, the middle of the bitmap.
            g.FillEllipse(dot, 11, 11, 10, 10);
        }
        // GetHicon creates an unmanaged icon handle that the Icon built from it does not own. The
        // clone gets its own copy, so the handle can be destroyed right away.
        var handle = bitmap.GetHicon();
        var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(handle).Clone();
        DestroyIcon(handle);
        return icon;
    }

    // ---- Global shortcuts ---------------------------------------------------

    /// <summary>The actions, what the settings screen calls them, and the combination they ship with.</summary>
    public static readonly (string Action, string Label, string Default)[] Shortcuts =
    [
        ("toggle", "Play or pause", "Ctrl+Alt+P"),
        ("next", "Next song", "Ctrl+Alt+Right"),
        ("prev", "Previous song", "Ctrl+Alt+Left"),
        ("love", "Love this song (five hearts)", "Ctrl+Alt+L"),
    ];

    /// <summary>
    /// Reads the setting "shortcut." plus the action name, for example "shortcut.toggle". A missing
    /// setting gives the default; a stored empty string means the shortcut is switched off.
    /// </summary>
    string ShortcutCombo(int i) => _db.Setting("shortcut." + Shortcuts[i].Action) ?? Shortcuts[i].Default;

    void InitShortcuts()
    {
        // Hotkey messages arrive as window messages, so the hook is added to the window's own
        // HwndSource.
        _hwnd = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _hwnd.AddHook(HotKeyHook);
        // Hotkey ids are the index plus one: toggle 1, next 2, prev 3, love 4. HotKeyHook maps
        // them back the same way.
        for (int i = 0; i < Shortcuts.Length; i++) RegisterShortcut(i);
    }

    IntPtr HotKeyHook(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        // Hotkey messages with ids outside 1 to Shortcuts.Length are left unhandled.
        if (msg == WM_HOTKEY && w.ToInt32() >= 1 && w.ToInt32() <= Shortcuts.Length)
        {
            handled = true;
            Send("media", new { action = Shortcuts[w.ToInt32() - 1].Action });
        }
        return IntPtr.Zero;
    }

    void RegisterShortcut(int i)
    {
        var h = _hwnd!.Handle;
        // Unregistering first lets a changed combination replace the old one under the same id.
        // Unregistering an id that was never registered is harmless here.
        UnregisterHotKey(h, i + 1);
        // Any earlier problem is cleared, so a switched-off or re-registered shortcut shows none
        // unless this attempt fails.
        _shortcutProblem.Remove(Shortcuts[i].Action);
        var combo = ShortcutCombo(i);
        if (combo.Length == 0) return;
        var parsed = ParseCombo(combo);
        if (parsed == null) { _shortcutProblem[Shortcuts[i].Action] = "Not a shortcut Windows can use."; return; }
        // MOD_NOREPEAT stops a held-down combination from firing again and again. A failure here
        // is stored as a problem message rather than thrown.
        if (!RegisterHotKey(h, i + 1, parsed.Value.Mods | MOD_NOREPEAT, parsed.Value.Key))
            _shortcutProblem[Shortcuts[i].Action] = "Another app already uses this shortcut.";
    }

    object ShortcutList() => Shortcuts.Select((s, i) => new
    {
        action = s.Action, label = s.Label, combo = ShortcutCombo(i), def = s.Default,
        problem = _shortcutProblem.TryGetValue(s.Action, out var p) ? p : null,
    }).ToList();

    void SetShortcut(string action, string combo)
    {
        var index = Array.FindIndex(Shortcuts, s => s.Action == action);
        if (index < 0) throw new UserError("Unknown shortcut.");
        combo = combo.Trim();
        // An empty combination is allowed and switches the shortcut off.
        if (combo.Length > 0 && ParseCombo(combo) == null)
            throw new UserError("Use Ctrl, Alt or Win with a key, for example Ctrl+Alt+P.");
        // Compares the stored text, ignoring case, so "ctrl+alt+p" matches "Ctrl+Alt+P". Empty
        // combinations never clash.
        for (int j = 0; j < Shortcuts.Length; j++)
            if (j != index && combo.Length > 0 && string.Equals(ShortcutCombo(j), combo, StringComparison.OrdinalIgnoreCase))
                throw new UserError(combo + " is already set for “" + Shortcuts[j].Label + "”.");
        // Saved before registering. If Windows refuses the hotkey, the setting stays, and the
        // problem shows in ShortcutList instead of an error.
        _db.SetSetting("shortcut." + action, combo);
        RegisterShortcut(index);
    }

    /// <summary>"Ctrl+Alt+P" as modifier flags and a virtual key for RegisterHotKey.</summary>
    static (uint Mods, uint Key)? ParseCombo(string combo)
    {
        uint mods = 0, key = 0;
        // Parts are trimmed and empty ones dropped, so " Ctrl + Alt + P " parses like
        // "Ctrl+Alt+P".
        foreach (var part in combo.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": mods |= MOD_CONTROL; break;
                case "alt": mods |= MOD_ALT; break;
                case "shift": mods |= MOD_SHIFT; break;
                case "win": mods |= MOD_WIN; break;
                default:
                    // The key is parsed as a WPF Key name such as "P", "Right" or "F5". A second
                    // non-modifier key or an unknown name rejects the whole combination.
                    if (key != 0 || !Enum.TryParse(part, true, out System.Windows.Input.Key k) || k == System.Windows.Input.Key.None) return null;
                    key = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(k);
                    break;
            }
        }
        // A key plus at least one of Alt, Ctrl or Win is required. "Ctrl+Alt+P" gives MOD_CONTROL
        // | MOD_ALT = 3 and the virtual key for P, while "Shift+P" or "Ctrl+Alt" give null.
        return key != 0 && (mods & (MOD_ALT | MOD_CONTROL | MOD_WIN)) != 0 ? (mods, key) : null;
    }

    void DisposePlatform()
    {
        // Unregisters the same ids, 1 to Shortcuts.Length, that InitShortcuts registered.
        if (_hwnd != null) for (int i = 0; i < Shortcuts.Length; i++) UnregisterHotKey(_hwnd.Handle, i + 1);
        // Hiding the icon before disposing it removes it from the notification area when the
        // program quits.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
    }

    // ---- Sync ---------------------------------------------------------------
    //
    // Home Wi-Fi sync with paired devices, turned on from Settings, plus file export, import
    // and daily backups.

    SyncService? _sync;
    /// <summary>
    /// Created on the first StartLanSync and reused across later starts.
    /// </summary>
    DispatcherTimer? _autoSync;
    /// <summary>
    /// Local time of the last library-changed event. MinValue means nothing has changed here since
    /// launch.
    /// </summary>
    DateTime _changedAt = DateTime.MinValue;

    void InitSync()
    {
        // Runs on every InitSync call, including the rebuild when sync is turned off.
        _db.DailyBackup();
        // The service is given a way to run work on the UI thread. Ports can be overridden with
        // --discovery-port and --sync-port, and an unparsable value falls back to the default.
        _sync = new SyncService(_db.DeviceId, _db.DeviceName, f => Dispatcher.InvokeAsync(f).Task,
            int.TryParse(ArgAfter("--discovery-port"), out var discoveryPort) ? discoveryPort : SyncService.DefaultDiscoveryPort,
            int.TryParse(ArgAfter("--sync-port"), out var syncPort) ? syncPort : SyncService.DefaultSyncPort)
        {
            // Paired devices are kept as JSON in the "pairs" setting. A missing setting reads as
            // an empty list.
            LoadPairs = () => JsonSerializer.Deserialize<List<SyncService.Pair>>(_db.Setting("pairs") ?? "[]") ?? new List<SyncService.Pair>(),
            DbExport = () => _db.Export(),
        };
        // Saved through Dispatcher.Invoke, so the database is written on the UI thread whatever
        // thread the service calls from.
        _sync.SavePairs = list => Dispatcher.Invoke(() => _db.SetSetting("pairs", JsonSerializer.Serialize(list)));
        _sync.DbMerge = remote =>
        {
            var result = _db.Merge(remote);
            // Quiet, so merged remote changes refresh the interface without counting as a local
            // change. Otherwise each merge would trigger another sync back.
            if (result.Any) SendQuiet("library-changed");
            return result;
        };
        _sync.Changed += () => Dispatcher.BeginInvoke(() => Send("sync-state", SyncState()));
        _sync.Synced += (name, r) => Dispatcher.BeginInvoke(() =>
        {
            if (r.Any) Send("toast", new { text = $"Synced with {name}: {r}" });
        });
        // Sync only starts at launch if the user turned it on earlier.
        if (_db.Setting("lanSync") == "1") StartLanSync();
    }

    string ArgAfter(string flag)
    {
        // Returns "" when the flag is absent or is the last argument.
        var i = Array.IndexOf(_args, flag);
        return i >= 0 && _args.Length > i + 1 ? _args[i + 1] : "";
    }

    void StartLanSync()
    {
        try { _sync!.Start(); }
        catch (Exception ex)
        {
            Log.Write("Sync start failed: " + ex.Message);
            // A start failure is logged in full, and the user gets a message about the network
            // port.
            throw new UserError("Home Wi-Fi sync could not start: another program may be using its network port.");
        }
        if (_autoSync == null)
        {
            _autoSync = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Every 30 seconds AutoSync decides, for each online pair, whether a sync is needed.
            _autoSync.Tick += async (_, _) => await AutoSync();
        }
        _autoSync.Start();
    }

    /// <summary>
    /// Syncs with each paired device that is online when this library changed since the last
    /// sync, or, from one side of the pair only, when the last sync is over ten minutes old.
    /// </summary>
    async Task AutoSync()
    {
        if (_sync == null || !_sync.Running) return;
        var online = _sync.Peers().Where(SyncService.Online).ToDictionary(p => p.Id);
        foreach (var pair in _sync.LoadPairs())
        {
            if (!online.ContainsKey(pair.Id)) continue;
            // LastSync is read as a round-trip time string. A missing or unreadable one counts as
            // never synced.
            var last = DateTime.TryParse(pair.LastSync, null, DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : DateTime.MinValue;
            // _changedAt is stored in local time and converted here, so it compares with the UTC
            // last-sync time.
            bool changedHere = _changedAt.ToUniversalTime() > last;
            // Only the device whose id sorts first by ordinal order starts the ten-minute sync.
            // Between ids "a1" and "b2", only "a1" syncs when due, so the pair does not connect
            // from both sides at once.
            bool due = DateTime.UtcNow - last > TimeSpan.FromMinutes(10) && string.CompareOrdinal(_db.DeviceId, pair.Id) < 0;
            if (changedHere || due)
            {
                // A failure with one device is logged and the loop goes on to the next.
                try { await _sync.SyncWith(pair.Id, null); }
                catch (Exception ex) { Log.Write("Auto-sync with " + pair.Name + ": " + ex.Message); }
            }
        }
    }

    object SyncState()
    {
        var peers = _sync?.Peers() ?? new List<SyncService.Peer>();
        var pairs = _sync?.LoadPairs() ?? new List<SyncService.Pair>();
        return new
        {
            running = _sync?.Running ?? false,
            name = _db.DeviceName,
            code = _sync?.Code,
            codeSeconds = _sync?.PairingOpen ?? false ? (int)(_sync!.CodeUntil - DateTime.UtcNow).TotalSeconds : 0,
            pairs = pairs.Select(p => new { id = p.Id, name = p.Name, lastSync = p.LastSync, lastResult = p.LastResult, online = peers.Any(x => x.Id == p.Id && SyncService.Online(x)) }),
            nearby = peers.Where(p => SyncService.Online(p) && pairs.All(x => x.Id != p.Id)).Select(p => new { id = p.Id, name = p.Name, pairing = p.Pairing }),
            backups = Directory.Exists(Db.BackupDir) ? Directory.GetFiles(Db.BackupDir, "moodline-*.moodline").Length : 0,
            backupDir = Db.BackupDir,
        };
    }

    async Task<object?> CallSync(string m, JsonElement a)
    {
        switch (m)
        {
            case "syncState":
                return SyncState();
            // The setting is saved only after StartLanSync succeeds, so a failed start leaves sync
            // marked off.
            case "setLanSync":
                if (Bool(a, "on"))
                {
                    StartLanSync();
                    _db.SetSetting("lanSync", "1");
                }
                else
                {
                    _db.SetSetting("lanSync", "0");
                    _autoSync?.Stop();
                    // Turning sync off disposes the service and builds a fresh one through
                    // InitSync. With lanSync now "0", the new one stays stopped.
                    _sync?.Dispose();
                    _sync = null;
                    InitSync();
                }
                return SyncState();
            case "setDeviceName":
                _db.DeviceName = Str(a, "name");
                if (_sync != null) _sync.Name = _db.DeviceName;
                return SyncState();
            case "openPairing":
                // Opening pairing starts sync first if needed, so _sync is running on the next
                // line.
                if (_sync?.Running != true) StartLanSync();
                _sync!.OpenPairing();
                return SyncState();
            case "closePairing":
                _sync?.ClosePairing();
                return SyncState();
            case "pairWith":
            {
                if (_sync?.Running != true) StartLanSync();
                // Pairing is followed straight away by a first sync. A UserError there is only
                // logged, and first stays null; any other exception reaches the caller.
                var (peerId, name) = await _sync!.PairWith(Str(a, "code"), null);
                string? first = null;
                try { first = (await _sync.SyncWith(peerId, null)).ToString(); }
                catch (UserError ex) { Log.Write("First sync after pairing: " + ex.Message); }
                return new { name, first };
            }
            case "unpair":
                _sync?.Unpair(Str(a, "id"));
                return SyncState();
            case "syncNow":
                if (_sync?.Running != true) throw new UserError("Turn on Home Wi-Fi sync first.");
                return (await _sync.SyncWith(Str(a, "id"), null)).ToString();
            case "exportFile":
            {
                var save = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export your Moodline library",
                    Filter = "Moodline library (*.moodline)|*.moodline",
                    FileName = $"Moodline library {DateTime.Now:yyyy-MM-dd}.moodline",
                    AddExtension = true,
                };
                // A cancelled dialog returns null without exporting.
                if (save.ShowDialog(this) != true) return null;
                _db.ExportTo(save.FileName);
                return Path.GetFileName(save.FileName);
            }
            case "importFile":
            {
                var open = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Import a Moodline library",
                    Filter = "Moodline library (*.moodline, *.refrain)|*.moodline;*.refrain|All files|*.*",
                };
                if (open.ShowDialog(this) != true) return null;
                var result = _db.ImportFrom(open.FileName);
                Send("library-changed");
                return result.ToString();
            }
            case "openBackups":
                Directory.CreateDirectory(Db.BackupDir);
                // The folder is created first so explorer always has something to open. The path
                // is quoted because it may contain spaces.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Db.BackupDir + "\"") { UseShellExecute = true });
                return null;
            default:
                throw new UserError("Unknown request " + m);
        }
    }

    /// <summary>Like Send, but without marking the library as changed for the next sync.</summary>
    void SendQuiet(string ev)
    {
        // Send stamps _changedAt for library-changed. Restoring the saved value undoes that, so
        // only local edits drive AutoSync.
        var changedAt = _changedAt;
        Send(ev);
        _changedAt = changedAt;
    }
}
