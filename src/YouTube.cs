/*
 * Turns pasted text into a video or playlist id, and fetches a video's title, channel and embed
 * status. VideoId first accepts a bare 11-character id. Otherwise it parses the text as a URL
 * through AsUri and tries, in order, the short-link path, the v query parameter read by Query, and
 * the segment after shorts, embed, live or v. Lookup calls the oEmbed endpoint with one shared
 * client and writes failures to Log.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Moodline;

/// <summary>Pulling a video ID out of whatever the user pasted.</summary>
public static class YouTube
{
    private static readonly Regex IdPattern = new("^[A-Za-z0-9_-]{11}$");

    public static bool IsVideoId(string? s) => s is not null && IdPattern.IsMatch(s);

    private static Uri? AsUri(string text)
    {
        text = text.Trim();
        return Uri.TryCreate(text.Contains("://") ? text : "https://" + text,
            UriKind.Absolute, out var u) ? u : null;
    }

    public static string? VideoId(string text)
    {
        if (IsVideoId(text.Trim()))
        {
            return text.Trim();
        }
        var u = AsUri(text);
        if (u is null)
        {
            return null;
        }

        var host = u.Host.ToLowerInvariant();

        if (host == "youtu.be")
        {
            var id = u.AbsolutePath.Trim('/');
            return IsVideoId(id) ? id : null;
        }

        if (!host.EndsWith("youtube.com") && !host.EndsWith("youtube-nocookie.com"))
        {
            return null;
        }

        var q = Query(u, "v");
        if (IsVideoId(q))
        {
            return q;
        }

        // /shorts/<id>, /embed/<id>, /live/<id>, /v/<id>
        var seg = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Requiring two segments means a bare /embed path gives null rather than an index error.
        if (seg.Length >= 2 && seg[0] is "shorts" or "embed" or "live" or "v" && IsVideoId(seg[1]))
        {
            return seg[1];
        }
        return null;
    }

    /// The playlist a pasted URL points at, or null.
    public static string? PlaylistId(string text)
    {
        var u = AsUri(text);
        if (u is null || !u.Host.ToLowerInvariant().EndsWith("youtube.com"))
        {
            return null;
        }
        var list = Query(u, "list");
        return string.IsNullOrEmpty(list) ? null : list;
    }

    public static string? Query(Uri u, string key)
    {
        // The first pair whose name equals key wins, so "?list=PL1&v=x" with key "list" returns
        // "PL1"; a bare "v" with no '=' yields an empty string, which IsVideoId rejects.
        foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv[0] == key)
            {
                return Uri.UnescapeDataString(kv.Length > 1 ? kv[1] : "");
            }
        }
        return null;
    }

    public sealed record Details(string Title, string Channel, bool EmbedBlocked);

    /// <summary>
    /// All lookups share this client, and each request gives up after 10 seconds, which surfaces as
    /// an exception and a null result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Title, channel and embeddability, via YouTube's oEmbed call.
    /// Returns null when the lookup fails; a video that refuses embedding
    /// comes back as EmbedBlocked.
    /// </summary>
    public static async Task<Details?> Lookup(string id)
    {
        try
        {
            using var r = await Http.GetAsync("https://www.youtube.com/oembed?format=json&url=" +
                Uri.EscapeDataString("https://www.youtube.com/watch?v=" + id));
            // A 401 is taken as a video that refuses embedding, reported as blocked with empty
            // title and channel rather than as a failed lookup.
            if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return new Details("", "", true);
            }
            if (!r.IsSuccessStatusCode)
            {
                return null;
            }
            // A missing or null title or author_name becomes an empty string instead of failing
            // the lookup.
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            return new Details(
                root.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                root.TryGetProperty("author_name", out var a) ? a.GetString() ?? "" : "",
                false);
        }
        catch (Exception e)
        {
            Log.Write("oEmbed " + id + ": " + e.Message);
            return null;
        }
    }
}
