/*
 * Counts the songs, moods and blend changes one merge made and words them as a single sentence for
 * the message after an import. Callers raise the counters, check Any to see whether anything
 * changed, then use ToString for the text.
 */
namespace Moodline;

/// <summary>
/// Tallies what a merge did, and words it for the message shown after an import.
/// </summary>
public sealed class MergeResult
{
    public int SongsAdded { get; set; }
    public int SongsUpdated { get; set; }
    public int SongsRemoved { get; set; }
    public int MoodsAdded { get; set; }
    public int MoodsChanged { get; set; }
    public int MoodsRemoved { get; set; }
    public int BlendsChanged { get; set; }

    public bool Any => SongsAdded + SongsUpdated + SongsRemoved + MoodsAdded + MoodsChanged + MoodsRemoved + BlendsChanged > 0;

    public override string ToString()
    {
        var parts = new List<string>();
        // Zero counts are skipped, and "s" is added unless n is 1, so SongsAdded 2 and
        // MoodsRemoved 1 give "2 new songs, 1 removed mood."
        static void Add(int n, string what, List<string> p) { if (n > 0) p.Add($"{n} {what}{(n == 1 ? "" : "s")}"); }
        Add(SongsAdded, "new song", parts); Add(SongsUpdated, "updated song", parts); Add(SongsRemoved, "removed song", parts);
        Add(MoodsAdded, "new mood", parts); Add(MoodsChanged, "changed mood", parts); Add(MoodsRemoved, "removed mood", parts);
        Add(BlendsChanged, "blend change", parts);
        return parts.Count == 0 ? "Already up to date." : string.Join(", ", parts) + ".";
    }
}
