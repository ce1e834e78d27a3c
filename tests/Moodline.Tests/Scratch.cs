using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Moodline.Tests;

/// <summary>Points the program's data folder, and the profile folder the key stand-in uses, at a scratch folder before anything reads them.</summary>
static class Scratch
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "moodline-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("MOODLINE_TEST_LOCALAPPDATA", Root);
        Environment.SetEnvironmentVariable("HOME", Root);
    }

    /// <summary>A fresh folder of its own for one test.</summary>
    public static string Dir() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A new library in a folder of its own.</summary>
    public static Db NewDb() => new(Path.Combine(Dir(), "moodline.db"));

    public static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;
}
