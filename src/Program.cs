/*
 * Declares the library export format and the process entry point. Main applies an optional data
 * folder first, because the instance name and licence folder come from Paths. It then answers the
 * uninstaller's ping, or lets a single copy run per data folder and has a second start signal the
 * first to show its window.
 */
using System.Windows;

namespace Moodline;

/// <summary>An error whose message is meant to be shown to the user.</summary>
public sealed class UserError(string message) : Exception(message);

/// <summary>The JSON used to export and import a library: songs, moods, blends and tombstones for deleted items.</summary>
public sealed class Snapshot
{
    public string App { get; set; } = "Moodline";
    public int Format { get; set; } = 1;
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string ExportedAt { get; set; } = "";
    public List<SnapMood> Moods { get; set; } = [];
    public List<SnapSong> Songs { get; set; } = [];
    public List<SnapBlend> Blends { get; set; } = [];
    public List<SnapTomb> Tombstones { get; set; } = [];
}

public sealed class SnapMood
{
    public string Uid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public int Sort { get; set; }
    public string UpdatedAt { get; set; } = "";
}

public sealed class SnapBlend
{
    public string Uid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Spec { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

public sealed class SnapTomb
{
    public string Kind { get; set; } = "";
    public string Key { get; set; } = "";
    public string DeletedAt { get; set; } = "";
}

public sealed class SnapSong
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Channel { get; set; } = "";
    public List<string> Moods { get; set; } = [];
    public string Language { get; set; } = "";
    public string Era { get; set; } = "";
    public string Note { get; set; } = "";
    public int Rating { get; set; }
    public double Start { get; set; }
    public double? End { get; set; }
    public double? Duration { get; set; }
    public int Volume { get; set; } = 100;
    public bool EmbedBlocked { get; set; }
    public int Plays { get; set; }
    public string? LastPlayed { get; set; }
    public string AddedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // A trailing "--data" with no value after it is ignored, and the default folder stays.
        int dataAt = Array.IndexOf(args, "--data");
        if (dataAt >= 0 && args.Length > dataAt + 1) Paths.UseDataDir(args[dataAt + 1]);

        // Run by the uninstaller: tell the licence server this copy is gone, then quit.
        if (args.Contains("--mint-uninstall-ping"))
        {
            // Waits 12 seconds at most and swallows any failure, so uninstalling cannot hang or
            // fail on this call.
            try { Licensing.Client.PingRemovedAsync(default).Wait(TimeSpan.FromSeconds(12)); } catch { }
            return 0;
        }

        // One copy per data folder; a second start brings the first one forward instead.
        var name = "Moodline-" + Paths.StableId;
        // The using holds the mutex until Main returns, so every later start for the same folder
        // sees first as false.
        using var running = new Mutex(true, name + "-running", out bool first);
        if (!first)
        {
            // If the first copy has not yet created the show event, OpenExisting throws and this
            // start simply exits.
            try { EventWaitHandle.OpenExisting(name + "-show").Set(); } catch (WaitHandleCannotBeOpenedException) { }
            return 0;
        }

        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-show");
        Log.Write("Start " + string.Join(' ', args));
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Write("Unhandled: " + e.Exception?.ToString());
            // Marking the exception handled logs it and keeps the app running.
            e.Handled = true;
        };
        var window = new MainWindow(args);
        // WaitOne blocks off the UI thread, and ShowFromTray is sent through the window's
        // dispatcher. IsBackground lets the process exit while this loop is still waiting.
        new Thread(() =>
        {
            while (show.WaitOne()) window.Dispatcher.BeginInvoke(new Action(window.ShowFromTray));
        }) { IsBackground = true }.Start();
        // Returns once the main window closes, because ShutdownMode is OnMainWindowClose.
        return app.Run(window);
    }
}
