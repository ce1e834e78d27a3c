using System.IO;

namespace Moodline;

/// <summary>
/// A single log file for the app, not per-project. Text rather than SQLite
/// because you read a log with a text editor and tell a user to send you one file.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string line)
    {
        // Appends from several threads are serialised so their lines do not interleave.
        lock (Gate)
        {
            try
            {
                // Local time with second resolution; lines within one second keep only file order.
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
            catch
            {
                // A broken log must never take the app down with it.
            }
        }
    }
}
