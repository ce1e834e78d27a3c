namespace Moodline;

/// <summary>
/// How Play picks the next song from the ones currently showing. Smart favours songs you have
/// not heard in a while and songs you rate higher, and tries not to play two from the same
/// uploader side by side.
/// </summary>
public static class Shuffle
{
    /// <summary>Weighted order, best first. Higher weight is likelier to come out early.</summary>
    public static List<Song> Smart(IReadOnlyList<Song> songs, Random? rnd = null)
    {
        rnd ??= Random.Shared;
        var now = DateTime.UtcNow;
        var ranked = songs
            .Select(s =>
            {
                var days = s.LastPlayed is string lp && DateTime.TryParse(lp, null, System.Globalization.DateTimeStyles.RoundtripKind, out var when)
                    ? (now - when.ToUniversalTime()).TotalDays
                    : 30; // never played: treated as due again
                // Days since last play are clamped to 0–30; e.g. 15 days gives 1 + 15/10 = 2.5.
                var due = 1 + Math.Min(Math.Max(days, 0), 30) / 10; // 1x to 4x over 30 days
                // Five stars gives 0.6 + 1.0 = 1.6; one star gives 0.8.
                var score = s.Rating > 0 ? 0.6 + s.Rating * 0.2 : 1; // unrated weighs the same as two stars
                return (s, w: due * score);
            })
            .OrderByDescending(x => Math.Pow(Math.Max(rnd.NextDouble(), 1e-12), 1 / x.w)); // weighted sample without replacement
        var list = ranked.Select(x => x.s).ToList();
        SpreadChannels(list);
        return list;
    }

    /// <summary>
    /// Interleaves several mood queues in proportion to weight, rather than playing the strongest mood
    /// first and the rest later. Whichever queue is furthest behind its share sends the next song. A song in two queues appears once (the first mood it was picked for), and later copies are skipped when their turn comes.
    /// </summary>
    public static List<Song> Blend(IReadOnlyList<(BlendPart part, List<Song> songs)> parts, Random? rnd = null)
    {
        var queues = parts.Select(p => (p.part, q: new Queue<Song>(Smart(p.songs, rnd)), taken: 0)).ToList();
        var seen = new HashSet<string>();
        var list = new List<Song>();
        while (true)
        {
            int pick = -1;
            double worst = double.MaxValue;
            for (int i = 0; i < queues.Count; i++)
            {
                var q = queues[i];
                while (q.q.Count > 0 && seen.Contains(q.q.Peek().Id)) q.q.Dequeue();
                if (q.q.Count == 0) continue;
                // E.g. weights 2 and 1: paces 0.5 and 1 put the first queue ahead until it has
                // taken twice as many.
                var pace = (q.taken + 1.0) / q.part.Weight; // the lowest pace goes next
                if (pace < worst) { worst = pace; pick = i; }
            }
            if (pick < 0) break;
            var (part, queue, taken) = queues[pick];
            var song = queue.Dequeue();
            // Via records the mood that placed the song; Song objects are shared, so this marks
            // the caller's instance.
            song.Via = part.Mood;
            seen.Add(song.Id);
            list.Add(song);
            queues[pick] = (part, queue, taken + 1);
        }
        SpreadChannels(list);
        return list;
    }

    /// <summary>Pulls back-to-back songs from the same uploader apart, a step at a time.</summary>
    public static void SpreadChannels(List<Song> list)
    {
        for (int i = 1; i < list.Count; i++)
        {
            if (!Same(list[i], list[i - 1])) continue;
            var swap = list.FindIndex(i + 1, s => !Same(s, list[i - 1]));
            // Swapping only moves songs forward, so a run of one uploader at the tail stays where
            // nothing else can fill in.
            if (swap > i) (list[i], list[swap]) = (list[swap], list[i]);
        }
    }

    private static bool Same(Song a, Song b) =>
        a.Channel.Length > 0 && string.Equals(a.Channel, b.Channel, StringComparison.OrdinalIgnoreCase);
}
