using System.IO;

namespace Moodline;

/// <summary>
/// Where Moodline keeps its files on this PC: the library, the WebView's cookies
/// and cache, the log.
///
/// They go in %LOCALAPPDATA%, which is always there for the person sitting at the
/// machine. Never Roaming.
/// </summary>
public static class Paths
{
    public static string DataDir { get; private set; } = Default();
    public static string WebViewDir => Dir(Path.Combine(DataDir, "WebView"));
    public static string DbFile => Path.Combine(DataDir, "moodline.db");
    public static string LegacyLibraryFile => Path.Combine(DataDir, "library.json");
    public static string LogFile => Path.Combine(DataDir, "moodline.log");

    /// Per-installation, so two Moodlines on one machine do not share a WebView2
    /// profile. First 12 hex of the hash of the directory.
    public static string StableId =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(DataDir.ToLowerInvariant()))).Substring(0, 12);

    public static bool IsCustom { get; private set; }

    public static void UseDataDir(string dir)
    {
        // Resolved to a full path so StableId does not change with the working directory.
        DataDir = Dir(Path.GetFullPath(dir));
        IsCustom = true;
    }

    private static string Default()
    {
        // Tests point this at a scratch folder so a run never touches the real per-user data.
        var root = Environment.GetEnvironmentVariable("MOODLINE_TEST_LOCALAPPDATA");
        if (string.IsNullOrEmpty(root))
        {
            root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        var dir = Path.Combine(root, "Moodline");

        var legacy = Path.Combine(root, "Refrain");
        // A folder from the old name is moved over only when the new one is absent, so existing
        // Moodline data is never overwritten.
        if (!Directory.Exists(dir) && Directory.Exists(legacy))
        {
            try
            {
                Directory.Move(legacy, dir);
                foreach (var ext in new[] { ".db", ".db-wal", ".db-shm", ".log" })
                {
                    // Database, its WAL and shared-memory companions and the log are renamed
                    // together; a target that already exists is left alone.
                    var oldFile = Path.Combine(dir, "refrain" + ext);
                    var newFile = Path.Combine(dir, "moodline" + ext);
                    if (File.Exists(oldFile) && !File.Exists(newFile))
                    {
                        File.Move(oldFile, newFile);
                    }
                }
            }
            catch (IOException)
            {
                // Another process is holding the directory or one of its files.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return Dir(dir);
    }

    private static string Dir(string p)
    {
        Directory.CreateDirectory(p);
        return p;
    }
}
