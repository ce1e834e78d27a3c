/*
 * Keeps a library of YouTube songs in one SQLite file, along with moods, song-to-mood links, play
 * history, blends, settings and deletion tombstones, and moves it between machines as JSON
 * snapshots. Every query goes through Cmd, wrapped by Exec and Scalar, over the one connection
 * that the constructor opens. The constructor also creates the schema, adds a missing column and
 * seeds starter moods. Local edits stamp updated_at with Now() and deletions write tombstones.
 * Export swaps local mood ids for mood uids, and Merge maps them back, deciding each row by
 * comparing those timestamp strings ordinally. Daily backups reuse the export path, writing a
 * dated snapshot file and pruning older ones.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Moodline;

/// <summary>The library. One SQLite file, WAL, no server, backed up nightly.</summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// The single open connection that every method uses; it is created and opened in the
    /// constructor and closed only by Dispose.
    /// </summary>
    readonly SqliteConnection _c;

    /// <summary>
    /// UTC with a 'Z' — NOT DateTime.UtcNow.ToString("o"), which writes "+00:00".
    /// That difference breaks Merge: a daily backup (…07:30:23.1234567Z) sorts as
    /// GREATER than a same-millisecond plays.added (…07:30:23.123+00:00) under string
    /// comparison, so every song you played today would lose fresh data to its own
    /// backup. One format everywhere keeps every comparison honest.
    /// </summary>
    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Opening the file also brings it to the current schema, so every later method can assume that
    /// all tables and the plays.mood_id column exist.
    /// </summary>
    public Db(string file)
    {
        // Disposing the connection should close the file handle, not just our wrapper.
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        _c.Open();
        // Foreign keys are a per-connection setting in SQLite, so they are switched on at each
        // open; without them the ON DELETE CASCADE rules on song_moods would not fire when a song
        // or mood is deleted.
        Exec("PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;");
        // Every statement uses IF NOT EXISTS, so running this against an existing library changes
        // nothing. Mood and blend names are COLLATE NOCASE, which makes both the UNIQUE constraint
        // and later name=$n lookups case-insensitive. plays has no foreign key, so play rows
        // outlive the songs they name.
        Exec(@"CREATE TABLE IF NOT EXISTS songs(
  id TEXT PRIMARY KEY, title TEXT NOT NULL, channel TEXT NOT NULL DEFAULT '',
  language TEXT NOT NULL DEFAULT '', era TEXT NOT NULL DEFAULT '', rating INTEGER NOT NULL DEFAULT 0,
  note TEXT NOT NULL DEFAULT '', start_s REAL NOT NULL DEFAULT 0, end_s REAL, duration_s REAL,
  volume INTEGER NOT NULL DEFAULT 100, embed_blocked INTEGER NOT NULL DEFAULT 0,
  added_at TEXT NOT NULL, plays INTEGER NOT NULL DEFAULT 0, last_played TEXT, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS moods(
  id INTEGER PRIMARY KEY, uid TEXT NOT NULL UNIQUE, name TEXT NOT NULL UNIQUE COLLATE NOCASE,
  color TEXT NOT NULL, sort INTEGER NOT NULL DEFAULT 0, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS song_moods(
  song_id TEXT NOT NULL REFERENCES songs(id) ON DELETE CASCADE,
  mood_id INTEGER NOT NULL REFERENCES moods(id) ON DELETE CASCADE,
  PRIMARY KEY(song_id, mood_id));
CREATE TABLE IF NOT EXISTS plays(
  id INTEGER PRIMARY KEY, song_id TEXT NOT NULL, played_at TEXT NOT NULL, skipped INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS plays_song ON plays(song_id, played_at);
CREATE TABLE IF NOT EXISTS tombstones(kind TEXT NOT NULL, key TEXT NOT NULL, deleted_at TEXT NOT NULL, PRIMARY KEY(kind, key));
CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS blends(
  id INTEGER PRIMARY KEY, uid TEXT NOT NULL UNIQUE, name TEXT NOT NULL UNIQUE COLLATE NOCASE,
  spec TEXT NOT NULL, updated_at TEXT NOT NULL);");
        // plays.mood_id records which mood a listen counted for; older files get the column added here.
        if (Scalar<long>("SELECT COUNT(*) FROM pragma_table_info('plays') WHERE name='mood_id'") == 0)
            Exec("ALTER TABLE plays ADD COLUMN mood_id INTEGER");
        // Seed only when nothing about the user's moods has ever existed — once we've tombstoned someone out, their library shouldn't grow moods back.
        if (Scalar<long>("SELECT COUNT(*) FROM moods") == 0 && Scalar<long>("SELECT COUNT(*) FROM tombstones WHERE kind='mood'") == 0)
        {
            int sort = 0;
            // Starter moods get sort 0, 1, 2, 3 in list order, and their colours are passed
            // explicitly rather than chosen by NextColor.
            foreach (var (name, color) in StarterMoods) AddMood(name, color, sort++);
        }
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Builds a command on the shared connection and binds each (name, value) pair; a null value is
    /// bound as DBNull so the column receives SQL NULL. The caller owns and disposes the returned
    /// command.
    /// </summary>
    SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? System.DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Returns the affected row count, which SaveBlend uses to tell whether an UPDATE found its
    /// row.
    /// </summary>
    int Exec(string sql, params (string, object?)[] args) { using var c = Cmd(sql, args); return c.ExecuteNonQuery(); }

    T Scalar<T>(string sql, params (string, object?)[] args)
    {
        using var c = Cmd(sql, args);
        var v = c.ExecuteScalar();
        // No row or a NULL result gives default(T): 0 for long, null for string or long?, which is
        // how callers detect a missing row. Otherwise the value is converted to T, or to T's
        // underlying type when T is nullable, so Scalar<long?> on an INTEGER id yields a long?
        // holding it.
        return v is null or System.DBNull ? default! : (T)System.Convert.ChangeType(v, System.Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null when the key has no row.
    /// </summary>
    public string? Setting(string key) => Scalar<string>("SELECT value FROM settings WHERE key=$k", ("$k", key));

    /// <summary>
    /// Upsert: inserts the key or overwrites its value.
    /// </summary>
    public void SetSetting(string key, string value) =>
        Exec("INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v", ("$k", key), ("$v", value));

    // ---------- Moods

    public long AddMood(string name, string? color = null, int? sort = null)
    {
        name = name.Trim();
        if (name.Length == 0) throw new UserError("Give the mood a name.");
        // Because the name column is COLLATE NOCASE, this check also rejects a name differing only
        // in case, matching the UNIQUE constraint before the INSERT would fail on it.
        if (Scalar<long>("SELECT COUNT(*) FROM moods WHERE name=$n", ("$n", name)) > 0) throw new UserError($"You already have a mood called “{name}”.");
        color ??= NextColor();
        // Without an explicit sort the mood goes last: with sorts 0 to 3 present it gets 4, and on
        // an empty table COALESCE(-1)+1 gives 0.
        sort ??= (int)Scalar<long>("SELECT COALESCE(MAX(sort),-1)+1 FROM moods");
        // The uid is a fresh GUID in compact hex form; it, not the local id, identifies the mood
        // across machines in snapshots and tombstones.
        Exec("INSERT INTO moods(uid,name,color,sort,updated_at) VALUES($u,$n,$c,$s,$t)",
            ("$u", Guid.NewGuid().ToString("N")), ("$n", name), ("$c", color), ("$s", sort), ("$t", Now()));
        // Returns the new local id, read on the same connection straight after the insert.
        return Scalar<long>("SELECT last_insert_rowid()");
    }

    // A new mood gets a colour no other mood uses yet; once every colour is
    // taken, a repeat is unavoidable and a random one is picked.
    string NextColor()
    {
        // Collects every colour in use, then returns the first entry of Colors not among them;
        // with the four starter moods holding the first four colours, the next mood gets the
        // fifth, and once all eight are used the pick is random.
        var used = new HashSet<string>();
        using var cmd = Cmd("SELECT color FROM moods");
        using (var rdr = cmd.ExecuteReader()) while (rdr.Read()) used.Add(rdr.GetString(0));
        return Colors.FirstOrDefault(c => !used.Contains(c)) ?? Colors[Random.Shared.Next(Colors.Length)];
    }

    /// <summary>
    /// Same name rules as AddMood, except the mood's own row is excluded from the duplicate check,
    /// so changing only the case of its name is allowed.
    /// </summary>
    public void RenameMood(long id, string name, string? color)
    {
        name = name.Trim();
        if (name.Length == 0) throw new UserError("Give the mood a name.");
        if (Scalar<long>("SELECT COUNT(*) FROM moods WHERE name=$n AND id<>$id", ("$n", name), ("$id", id)) > 0) throw new UserError($"You already have a mood called “{name}”.");
        // A null colour keeps the current one through COALESCE; the rename bumps updated_at so a
        // merge treats this copy as the newer one.
        Exec("UPDATE moods SET name=$n, color=COALESCE($c,color), updated_at=$t WHERE id=$id", ("$n", name), ("$c", color), ("$t", Now()), ("$id", id));
    }

    public void DeleteMood(long id)
    {
        // The uid is read first because the row is gone after the DELETE, and the tombstone must
        // carry the uid other machines know, not the local id.
        var uid = Scalar<string>("SELECT uid FROM moods WHERE id=$id", ("$id", id));
        // An unknown id does nothing and writes no tombstone.
        if (uid is null) return;
        Exec("DELETE FROM moods WHERE id=$id", ("$id", id)); // cascades through song_moods
        // INSERT OR REPLACE keeps one tombstone per (kind, key), moving its deleted_at to now.
        Exec("INSERT OR REPLACE INTO tombstones(kind,key,deleted_at) VALUES('mood',$k,$t)", ("$k", uid), ("$t", Now()));
    }

    public List<Mood> Moods()
    {
        var list = new List<Mood>();
        // LEFT JOINs keep moods with no songs, which report Count 0 and 0 seconds. Each song adds
        // its play span: end point, else duration, else 0, minus the start; a song starting at 10
        // with no end and a 200 second duration adds 190.
        using var cmd = Cmd(@"SELECT m.id, m.name, m.color, m.sort, COUNT(s.id), COALESCE(SUM(COALESCE(s.end_s, s.duration_s, 0) - s.start_s), 0)
FROM moods m LEFT JOIN song_moods sm ON sm.mood_id=m.id LEFT JOIN songs s ON s.id=sm.song_id
GROUP BY m.id ORDER BY m.sort, m.name");
        // Seconds is floored at 0 after reading, since songs with a start point but no end or
        // duration add negative spans to the sum.
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Mood { Id = r.GetInt64(0), Name = r.GetString(1), Color = r.GetString(2), Sort = r.GetInt32(3), Count = r.GetInt32(4), Seconds = Math.Max(0, r.GetDouble(5)) });
        return list;
    }

    // ---------- Songs

    public bool HasSong(string id) => Scalar<long>("SELECT COUNT(*) FROM songs WHERE id=$id", ("$id", id)) > 0;

    public int SongCount() => (int)Scalar<long>("SELECT COUNT(*) FROM songs");

    /// <summary>Songs that have not been sorted into any mood yet. The inbox.</summary>
    public int InboxCount() => (int)Scalar<long>("SELECT COUNT(*) FROM songs s WHERE NOT EXISTS(SELECT 1 FROM song_moods sm WHERE sm.song_id=s.id)");

    /// <summary>Adds a song if we don't have it. Returns false when it was already there.</summary>
    public bool AddSong(Song s)
    {
        // The id must pass YouTube.IsVideoId; anything else becomes a user-facing error.
        if (!YouTube.IsVideoId(s.Id)) throw new UserError("That is not a YouTube video.");
        // An existing id is left untouched, including its moods, and reported as false.
        if (HasSong(s.Id)) return false;
        var now = Now();
        // Values are normalised on the way in: an empty title falls back to the id, rating is
        // clamped to 0–5, volume to 10–100, start is at least 0, and a blank AddedAt becomes now.
        // added_at and updated_at then share the same now string.
        Exec(@"INSERT INTO songs(id,title,channel,language,era,rating,note,start_s,end_s,duration_s,volume,embed_blocked,added_at,plays,last_played,updated_at)
VALUES($id,$ti,$ch,$la,$er,$ra,$no,$st,$en,$du,$vo,$eb,$ad,$pl,$lp,$up)",
            ("$id", s.Id), ("$ti", s.Title.Length > 0 ? s.Title : s.Id), ("$ch", s.Channel), ("$la", s.Language), ("$er", s.Era),
            ("$ra", Math.Clamp(s.Rating, 0, 5)), ("$no", s.Note), ("$st", Math.Max(0, s.Start)), ("$en", s.End), ("$du", s.Duration),
            ("$vo", Math.Clamp(s.Volume, 10, 100)), ("$eb", s.EmbedBlocked ? 1 : 0), ("$ad", string.IsNullOrEmpty(s.AddedAt) ? now : s.AddedAt),
            ("$pl", s.Plays), ("$lp", s.LastPlayed), ("$up", now));
        // Mood links go through SetSongMoods, which skips ids that have no mood row.
        SetSongMoods(s.Id, s.Moods);
        // Clears any earlier deletion record for this id, so a snapshot exported from here no
        // longer lists the re-added song as deleted.
        Exec("DELETE FROM tombstones WHERE kind='song' AND key=$k", ("$k", s.Id));
        return true;
    }

    /// <summary>Applies the fields the JSON names. Moods are NEVER touched here — see SetSongMoods.</summary>
    public void UpdateSong(string id, JsonElement f)
    {
        // The SET list is built only from properties present in the JSON, so absent fields keep
        // their stored values.
        var sets = new List<string>();
        var args = new List<(string, object?)> { ("$id", id), ("$up", Now()) };
        // String fields: a JSON null is stored as an empty string because these columns are NOT
        // NULL. Each parameter is named after its JSON key, so "note" becomes note=$note.
        void Str(string json, string col) { if (f.TryGetProperty(json, out var v)) { sets.Add($"{col}=${json}"); args.Add(($"${json}", v.GetString() ?? "")); } }
        // Numbers are read as doubles. A JSON null clears end_s and duration_s but becomes 0 for
        // the NOT NULL columns, so {"rating":null} sets rating to 0.
        void Num(string json, string col, bool nullable) { if (f.TryGetProperty(json, out var v)) { sets.Add($"{col}=${json}"); args.Add(($"${json}", v.ValueKind == JsonValueKind.Null ? (nullable ? null : 0) : (object)v.GetDouble())); } }
        Str("title", "title"); Str("channel", "channel"); Str("language", "language"); Str("era", "era"); Str("note", "note");
        Num("rating", "rating", false); Num("start", "start_s", false); Num("end", "end_s", true); Num("duration", "duration_s", true); Num("volume", "volume", false);
        if (f.TryGetProperty("embedBlocked", out var eb)) { sets.Add("embed_blocked=$eb"); args.Add(("$eb", eb.GetBoolean() ? 1 : 0)); }
        // With no recognised field, the row, including updated_at, is left unchanged.
        if (sets.Count == 0) return;
        Exec("UPDATE songs SET " + string.Join(',', sets) + ", updated_at=$up WHERE id=$id", args.ToArray());
    }

    public void SetSongMoods(string id, IEnumerable<long> moods)
    {
        // The delete and re-inserts run in one transaction, so the song's mood set is replaced as
        // a whole.
        using var tx = _c.BeginTransaction();
        // The new list replaces the old one entirely; an empty list puts the song back in the
        // inbox.
        Exec("DELETE FROM song_moods WHERE song_id=$id", ("$id", id));
        // Distinct drops repeated ids, and the INSERT…SELECT from moods adds a link only when that
        // mood id exists, so unknown ids are skipped silently.
        foreach (var m in moods.Distinct())
            Exec("INSERT OR IGNORE INTO song_moods(song_id,mood_id) SELECT $id, id FROM moods WHERE id=$m", ("$id", id), ("$m", m));
        // Touching updated_at marks the membership change as an edit, so Merge on another machine
        // takes these moods over its older copy.
        Exec("UPDATE songs SET updated_at=$t WHERE id=$id", ("$t", Now()), ("$id", id));
        tx.Commit();
    }

    public void RemoveSong(string id)
    {
        // Deleting the song cascades through song_moods; its plays rows remain.
        Exec("DELETE FROM songs WHERE id=$id", ("$id", id));
        // The tombstone is written whether or not a row was actually deleted.
        Exec("INSERT OR REPLACE INTO tombstones(kind,key,deleted_at) VALUES('song',$k,$t)", ("$k", id), ("$t", Now()));
    }

    /// <summary>Everything the side panel needs to decide <i>why</i> a song is (or is not) there.</summary>
    public sealed record Query(string Scope = "all", long? Mood = null, int MinRating = 0, int NotPlayedDays = 0, string Search = "", string Sort = "added", int Limit = 0,
        IReadOnlyList<string>? Languages = null, IReadOnlyList<string>? Eras = null);

    /// <summary>
    /// Each filter adds a SQL fragment to where and its values to args; the fragments are joined
    /// with AND, so every active filter must hold.
    /// </summary>
    public List<Song> Songs(Query q)
    {
        var where = new List<string>();
        var args = new List<(string, object?)>();

        // Appends a value-list filter — a song in ANY of the named labels (OR within a kind, AND across kinds).
        void AddIn(string col, IReadOnlyList<string>? values, string p)
        {
            // A null or empty list adds no filter at all, rather than matching nothing.
            if (values is null || values.Count == 0) return;
            where.Add($"{col} IN ({string.Join(',', values.Select((_, i) => $"${p}{i}"))})");
            // Two values under prefix lang produce s.language IN ($lang0,$lang1), with each bound
            // by position.
            for (var i = 0; i < values.Count; i++) args.Add(($"${p}{i}", values[i]));
        }

        // Scope "inbox" keeps only songs with no mood link; any other scope adds no restriction.
        if (q.Scope == "inbox") where.Add("NOT EXISTS(SELECT 1 FROM song_moods x WHERE x.song_id=s.id)");
        if (q.Mood is { } mood) { where.Add("EXISTS(SELECT 1 FROM song_moods x WHERE x.song_id=s.id AND x.mood_id=$m)"); args.Add(("$m", mood)); }
        if (q.MinRating > 0) { where.Add("s.rating >= $r"); args.Add(("$r", q.MinRating)); }
        AddIn("s.language", q.Languages, "lang");
        AddIn("s.era", q.Eras, "era");
        // The cutoff uses the same UTC format as Now(), so the string comparison with last_played
        // orders correctly. With 30 days, songs never played or last played over 30 days ago pass.
        if (q.NotPlayedDays > 0) { where.Add("(s.last_played IS NULL OR s.last_played < $lp)"); args.Add(("$lp", DateTime.UtcNow.AddDays(-q.NotPlayedDays).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))); }
        // Search matches a substring of title, channel or note; SQLite LIKE ignores case for ASCII
        // letters, and the term is trimmed first.
        if (!string.IsNullOrWhiteSpace(q.Search)) { where.Add("(s.title LIKE $q OR s.channel LIKE $q OR s.note LIKE $q)"); args.Add(("$q", "%" + q.Search.Trim() + "%")); }
        // Unknown sort keys fall back to newest added first; the plays and rating sorts break ties
        // by title, ignoring case.
        string order = q.Sort switch { "title" => "s.title COLLATE NOCASE", "plays" => "s.plays DESC, s.title COLLATE NOCASE", "rating" => "s.rating DESC, s.title COLLATE NOCASE", _ => "s.added_at DESC" };
        // Limit 0 means no LIMIT clause.
        var sql = "SELECT s.id,s.title,s.channel,s.language,s.era,s.rating,s.note,s.start_s,s.end_s,s.duration_s,s.volume,s.embed_blocked,s.added_at,s.plays,s.last_played FROM songs s" +
            (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY " + order + (q.Limit > 0 ? " LIMIT " + q.Limit : "");
        var l = ReadSongs(sql, args.ToArray());
        // Songs are read first, then their mood ids are filled in with one pass over the link
        // table.
        AttachMoods(l);
        return l;
    }

    /// <summary>
    /// Ranks songs by completed plays in the last days days; skipped plays are not counted.
    /// </summary>
    public List<(Song Song, int Count)> MostPlayed(int days, int limit)
    {
        var since = DateTime.UtcNow.AddDays(-days).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var ids = new List<(string Id, int Count)>();
        // Counts play rows rather than the songs.plays counter, so only listens inside the window
        // count, and LIMIT caps the number of songs.
        using (var cmd = Cmd("SELECT song_id, COUNT(*) n FROM plays WHERE played_at >= $s AND skipped=0 GROUP BY song_id ORDER BY n DESC LIMIT $l",
            ("$s", since), ("$l", limit)))
        using (var r = cmd.ExecuteReader()) while (r.Read()) ids.Add((r.GetString(0), r.GetInt32(1)));

        var list = new List<(Song, int)>();
        // Play rows can name songs that have since been removed; Song returns null for those and
        // they are left out, so the list can be shorter than limit.
        foreach (var (id, count) in ids) if (Song(id) is { } s) list.Add((s, count));
        return list;
    }

    public Song? Song(string id)
    {
        // The id is the primary key, so at most one row comes back; the result is null when it is
        // absent.
        var l = ReadSongs("SELECT id,title,channel,language,era,rating,note,start_s,end_s,duration_s,volume,embed_blocked,added_at,plays,last_played FROM songs WHERE id=$id", ("$id", id));
        AttachMoods(l);
        return l.FirstOrDefault();
    }

    /// <summary>
    /// Expects fifteen columns in exactly this order, as both Songs and Song select them; NULL end,
    /// duration and last_played become null.
    /// </summary>
    List<Song> ReadSongs(string sql, params (string, object?)[] args)
    {
        var list = new List<Song>();
        using var cmd = Cmd(sql, args);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Song
            {
                Id = r.GetString(0), Title = r.GetString(1), Channel = r.GetString(2),
                Language = r.GetString(3), Era = r.GetString(4), Rating = r.GetInt32(5), Note = r.GetString(6),
                Start = r.GetDouble(7), End = r.IsDBNull(8) ? null : r.GetDouble(8), Duration = r.IsDBNull(9) ? null : r.GetDouble(9),
                Volume = r.GetInt32(10), EmbedBlocked = r.GetInt32(11) != 0, AddedAt = r.GetString(12), Plays = r.GetInt32(13),
                LastPlayed = r.IsDBNull(14) ? null : r.GetString(14),
            });
        return list;
    }

    void AttachMoods(List<Song> songs)
    {
        // With no songs there is nothing to attach to, so the song_moods scan is skipped.
        if (songs.Count == 0) return;
        var byId = songs.ToDictionary(s => s.Id);
        // Reads every link in the table and keeps only those whose song is in the list.
        using var cmd = Cmd("SELECT song_id, mood_id FROM song_moods");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (byId.TryGetValue(r.GetString(0), out var s)) s.Moods.Add(r.GetInt64(1));
    }

    /// <summary>
    /// Every call appends a plays row, skipped or not, tagged with the mood it was played in when
    /// one is given.
    /// </summary>
    public void RecordPlay(string id, bool skipped, long? mood = null)
    {
        var now = Now();
        Exec("INSERT INTO plays(song_id,played_at,skipped,mood_id) VALUES($id,$t,$s,$m)", ("$id", id), ("$t", now), ("$s", skipped ? 1 : 0), ("$m", mood));
        // Only completed plays raise the play counter and move last_played, both using the play
        // row's timestamp.
        if (!skipped) Exec("UPDATE songs SET plays=plays+1, last_played=$t WHERE id=$id", ("$t", now), ("$id", id));
    }

    /// <summary>
    /// Times this song was skipped in this mood since it was last kept there
    /// (see <see cref="KeepInMood"/>).
    /// </summary>
    public int EarlySkips(string id, long mood)
    {
        // Without a keep marker the cutoff is the empty string, which sorts before every
        // timestamp, so all skips in this mood count.
        var since = Setting($"keep.{id}.{mood}") ?? "";
        // Counts skipped plays of this song in this mood after the cutoff; KeepInMood moves the
        // cutoff to now, which brings the count back to 0.
        return (int)Scalar<long>("SELECT COUNT(*) FROM plays WHERE song_id=$id AND mood_id=$m AND skipped=1 AND played_at > $since", ("$id", id), ("$m", mood), ("$since", since));
    }

    /// <summary>
    /// Stores the time under a settings key made from the song id and mood id, which EarlySkips
    /// reads.
    /// </summary>
    public void KeepInMood(string id, long mood) => SetSetting($"keep.{id}.{mood}", Now());

    // ---------- Blends

    public List<Blend> Blends()
    {
        var list = new List<Blend>();
        using (var cmd = Cmd("SELECT id, name, spec FROM blends ORDER BY name COLLATE NOCASE"))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                // The spec column holds parts and filters as camelCase JSON, while id and name
                // come from their own columns; a spec that deserialises to null yields an empty
                // Blend.
                var b = JsonSerializer.Deserialize<Blend>(r.GetString(2), BlendJson) ?? new Blend();
                b.Id = r.GetInt64(0); b.Name = r.GetString(1);
                list.Add(b);
            }
        // A blend must never reference a mood that doesn't exist any more. Drop the part; keep the rest.
        var moods = Moods().Select(m => m.Id).ToHashSet();
        // This pruning only changes the returned objects; the stored spec keeps the stale parts
        // until the blend is saved again.
        foreach (var b in list) b.Parts.RemoveAll(p => !moods.Contains(p.Mood));
        return list;
    }

    public long SaveBlend(Blend b)
    {
        b.Name = b.Name.Trim();
        if (b.Name.Length == 0) throw new UserError("Give the blend a name.");
        // Parts without a share are dropped, and at least one part must be left.
        b.Parts = b.Parts.Where(p => p.Weight > 0).ToList();
        // Parts with a weight of 0 or less have just been removed, so a blend whose every share is
        // 0 is refused here.
        if (b.Parts.Count == 0) throw new UserError("Give at least one mood a share above 0%.");
        // The name check excludes the blend itself, so saving it under its own name passes; NOCASE
        // makes the check case-insensitive.
        if (Scalar<long>("SELECT COUNT(*) FROM blends WHERE name=$n AND id<>$id", ("$n", b.Name), ("$id", b.Id)) > 0) throw new UserError($"You already have a blend called “{b.Name}”.");
        // Only the parts and filters go into the spec; name and id live in their own columns.
        var spec = JsonSerializer.Serialize(new { b.Parts, b.MinRating, b.NotPlayedDays, b.Languages, b.Eras }, BlendJson);
        // An Id above 0 updates that row; if no row has that id any more, the UPDATE affects 0
        // rows and the blend is inserted as new, with a fresh uid.
        if (b.Id > 0 && Exec("UPDATE blends SET name=$n, spec=$s, updated_at=$t WHERE id=$id", ("$n", b.Name), ("$s", spec), ("$t", Now()), ("$id", b.Id)) > 0) return b.Id;
        Exec("INSERT INTO blends(uid,name,spec,updated_at) VALUES($u,$n,$s,$t)", ("$u", Guid.NewGuid().ToString("N")), ("$n", b.Name), ("$s", spec), ("$t", Now()));
        // Returns the new local id after an insert.
        return Scalar<long>("SELECT last_insert_rowid()");
    }

    public void DeleteBlend(long id)
    {
        var uid = Scalar<string>("SELECT uid FROM blends WHERE id=$id", ("$id", id));
        if (uid is null) return;
        Exec("DELETE FROM blends WHERE id=$id", ("$id", id));
        // As with DeleteMood, the uid is tombstoned so the deletion reaches other machines through
        // snapshots.
        Exec("INSERT OR REPLACE INTO tombstones(kind,key,deleted_at) VALUES('blend',$k,$t)", ("$k", uid), ("$t", Now()));
    }

    /// <summary>
    /// Yields one entry per part with a positive weight: that mood's songs under the blend's
    /// rating, not-played, language and era filters, newest added first, with no limit.
    /// </summary>
    public List<(BlendPart Part, List<Song> Songs)> BlendSongs(Blend b) =>
        b.Parts.Where(p => p.Weight > 0).Select(p => (p, Songs(new Query("all", p.Mood, b.MinRating, b.NotPlayedDays, "", "added", 0, b.Languages, b.Eras)))).ToList();

    // ---------- Legacy import: the prototype's library.json

    public int ImportLegacy(string file)
    {
        // No file means nothing to import, and 0 is returned.
        if (!File.Exists(file)) return 0;
        int count = 0;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            // Existing moods are keyed by name ignoring case, so a listed mood that differs only
            // in case reuses the existing one.
            var moods = Moods().ToDictionary(m => m.Name, m => m.Id, StringComparer.OrdinalIgnoreCase);
            if (doc.RootElement.TryGetProperty("Moods", out var ms))
                foreach (var m in ms.EnumerateArray())
                {
                    var name = m.GetString();
                    // Missing mood names are created, with colour and sort chosen by AddMood;
                    // empty names are skipped.
                    if (name is { Length: > 0 } && !moods.ContainsKey(name)) moods[name] = AddMood(name);
                }
            // Each old entry becomes a Song; an Added date is converted to UTC in the same format
            // as Now(), and one that does not parse leaves AddedAt blank so that AddSong stamps
            // now.
            if (doc.RootElement.TryGetProperty("Songs", out var songs))
                foreach (var old in songs.EnumerateArray())
                {
                    // End only counts when it is a number; null or missing means no stop point.
                    var s = new Song
                    {
                        Id = old.GetProperty("Id").GetString() ?? "",
                        Title = old.GetProperty("Title").GetString() ?? "",
                        Channel = old.TryGetProperty("Channel", out var ch) ? ch.GetString() ?? "" : "",
                        Start = old.TryGetProperty("Start", out var st) ? st.GetDouble() : 0,
                        End = old.TryGetProperty("End", out var en) && en.ValueKind == JsonValueKind.Number ? en.GetDouble() : null,
                        EmbedBlocked = old.TryGetProperty("EmbedBlocked", out var eb) && eb.GetBoolean(),
                        Plays = old.TryGetProperty("Plays", out var pl) ? pl.GetInt32() : 0,
                        AddedAt = old.TryGetProperty("Added", out var ad) && ad.TryGetDateTime(out var d) ? d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : "",
                    };
                    // A song's mood names resolve through the same dictionary; names matching no
                    // mood are dropped.
                    if (old.TryGetProperty("Moods", out var sm)) foreach (var m in sm.EnumerateArray()) if (m.GetString() is { } n && moods.TryGetValue(n, out var id)) s.Moods.Add(id);
                    // Invalid ids are skipped before AddSong would throw, and songs already
                    // present return false, so count holds only songs actually added.
                    if (YouTube.IsVideoId(s.Id) && AddSong(s)) count++;
                }
            // Renaming the file after a full pass means a later call finds no file and returns 0;
            // if anything threw, the rename is skipped and the file stays in place.
            File.Move(file, file + ".imported", true);
            Log.Write($"Imported {count} songs from the prototype library");
        }
        catch (Exception ex) { Log.Write("Legacy import failed: " + ex.Message); }
        // After a failure, the count of songs added before the error is returned, and those songs
        // remain in the library.
        return count;
    }

    // ---------- Snapshot: export / import / merge

    /// <summary>GUID, minted once and never changed.</summary>
    public string DeviceId
    {
        get
        {
            var v = Setting("deviceId");
            // The first read mints and stores the id; every later read returns the stored value.
            if (v is null) SetSetting("deviceId", v = Guid.NewGuid().ToString("N"));
            return v;
        }
    }

    /// <summary>The name this machine goes by in exported files; the machine name unless one was set (at most 40 characters).</summary>
    public string DeviceName
    {
        get => Setting("deviceName") ?? Environment.MachineName;
        // The value is trimmed and cut to 40 characters; a blank value stores the machine name
        // instead.
        set => SetSetting("deviceName", value.Trim() is { Length: > 0 } t ? t[..Math.Min(40, t.Length)] : Environment.MachineName);
    }

    /// <summary>
    /// Moods seeded into a brand-new library, in sort order.
    /// </summary>
    public static readonly (string Name, string Color)[] StarterMoods = { ("Sober", "sober"), ("Heart-warming", "warm"), ("English", "eng"), ("Old Melody", "old") };
    /// <summary>
    /// The palette NextColor walks through in this order.
    /// </summary>
    public static readonly string[] Colors = { "sober", "warm", "eng", "old", "rain", "rose", "sky", "moss" };

    /// <summary>
    /// Spec and snapshot JSON both use camelCase names, which is why MapBlendMoods looks for the
    /// "parts" and "mood" keys.
    /// </summary>
    static readonly JsonSerializerOptions BlendJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    public static readonly JsonSerializerOptions SnapJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public Snapshot Export()
    {
        // Reading DeviceId or DeviceName here may write settings on first use.
        var snap = new Snapshot { DeviceId = DeviceId, DeviceName = DeviceName, ExportedAt = Now() };
        // Mood ids are local to this machine, so song memberships and blend specs travel with mood uids instead.
        var moodUid = new Dictionary<long, string>();
        // This pass also builds the local id to uid map that the song and blend passes below rely
        // on.
        using (var cmd = Cmd("SELECT id, uid, name, color, sort, updated_at FROM moods"))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) { moodUid[r.GetInt64(0)] = r.GetString(1); snap.Moods.Add(new SnapMood { Uid = r.GetString(1), Name = r.GetString(2), Color = r.GetString(3), Sort = r.GetInt32(4), UpdatedAt = r.GetString(5) }); }

        // Collects each song's mood uids; a link to a mood id missing from the map is skipped.
        var owns = new Dictionary<string, List<string>>();
        using (var cmd = Cmd("SELECT song_id, mood_id FROM song_moods"))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                if (moodUid.TryGetValue(r.GetInt64(1), out var u))
                    (owns.TryGetValue(r.GetString(0), out var l) ? l : owns[r.GetString(0)] = new()).Add(u);

        // Songs are exported with updated_at so a merge elsewhere can tell which copy is newer; a
        // song with no links gets an empty mood list.
        using (var cmd = Cmd("SELECT id,title,channel,language,era,rating,note,start_s,end_s,duration_s,volume,embed_blocked,added_at,plays,last_played,updated_at FROM songs"))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                snap.Songs.Add(new SnapSong
                {
                    Id = r.GetString(0), Title = r.GetString(1), Channel = r.GetString(2),
                    Language = r.GetString(3), Era = r.GetString(4), Rating = r.GetInt32(5), Note = r.GetString(6),
                    Start = r.GetDouble(7), End = r.IsDBNull(8) ? null : r.GetDouble(8), Duration = r.IsDBNull(9) ? null : r.GetDouble(9),
                    Volume = r.GetInt32(10), EmbedBlocked = r.GetInt32(11) != 0, AddedAt = r.GetString(12), Plays = r.GetInt32(13),
                    LastPlayed = r.IsDBNull(14) ? null : r.GetString(14), UpdatedAt = r.GetString(15),
                    Moods = owns.TryGetValue(r.GetString(0), out var o) ? o : new(),
                });

        // Blend specs have their numeric mood ids replaced by uids; parts naming a mood not in the
        // map are dropped from the exported spec.
        using (var cmd = Cmd("SELECT uid, name, spec, updated_at FROM blends"))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                snap.Blends.Add(new SnapBlend { Uid = r.GetString(0), Name = r.GetString(1), Spec = MapBlendMoods(r.GetString(2), id => moodUid.TryGetValue(id.GetValue<long>(), out var u) ? u : null), UpdatedAt = r.GetString(3) });

        // Tombstones are exported as they are, since they already hold uids or song ids.
        using (var cmd = Cmd("SELECT kind, key, deleted_at FROM tombstones"))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) snap.Tombstones.Add(new SnapTomb { Kind = r.GetString(0), Key = r.GetString(1), DeletedAt = r.GetString(2) });
        return snap;
    }

    /// <summary>Rewrites the mood of every part of a blend spec through <paramref name="map"/>
    /// (id → uid on export, uid → id on merge); parts whose mood has no counterpart are
    /// dropped, the rest of the spec is kept as is.</summary>
    static string MapBlendMoods(string spec, Func<JsonNode, object?> map)
    {
        // A spec that is not a JSON object is treated as an empty object.
        var o = JsonNode.Parse(spec) as JsonObject ?? new JsonObject();
        // The parts are copied into a list first, so removing entries from the JsonArray does not
        // disturb the loop.
        if (o["parts"] is JsonArray parts)
            foreach (var part in parts.OfType<JsonObject>().ToList())
            {
                // A part with no mood, or whose mood the map turns into null, is removed;
                // otherwise its mood is replaced by the mapped value.
                object? uid = part["mood"] is { } n ? map(n) : null;
                if (uid is null) parts.Remove(part); else part["mood"] = JsonValue.Create(uid);
            }
        // Keys other than parts, and a part's other properties, come back unchanged.
        return o.ToJsonString();
    }

    /// <summary>
    /// Merges <paramref name="r"/> into this library. Never truncates — imports are additive, and the only things that disappear are the ones someone deleted on the other machine (that's what tombstones are for).
    /// For a song both machines know, plays and last-played take the maximum (a play is a play, and you can't unsay one) and listening data comes from whichever copy was changed more recently.
    /// </summary>
    public MergeResult Merge(Snapshot r)
    {
        // Only two app names with format 1 are accepted, and anything else is refused before the
        // database is touched.
        if (r.App != "Moodline" && r.App != "Refrain" || r.Format != 1) throw new UserError("That file is not a Moodline library, or it comes from a newer Moodline.");

        var res = new MergeResult();
        // All four steps run in one transaction, so an exception anywhere leaves the library as it
        // was.
        using var tx = _c.BeginTransaction();

        // Local tombstones, loaded once and kept current as step 2 adds to them.
        var tomb = new Dictionary<(string Kind, string Key), string>();
        using (var cmd = Cmd("SELECT kind, key, deleted_at FROM tombstones"))
        using (var rdr = cmd.ExecuteReader()) while (rdr.Read()) tomb[(rdr.GetString(0), rdr.GetString(1))] = rdr.GetString(2);
        // An incoming item counts as deleted when its tombstone is at or after its last edit: with
        // a tombstone at 10:00Z, an edit at 09:00Z stays deleted and one at 11:00Z comes back.
        bool Deleted(string kind, string key, string updatedAt) => tomb.TryGetValue((kind, key), out var t) && string.CompareOrdinal(t, updatedAt) >= 0;

        // 1) MOODS — identified by uid, and only ever ADDED or updated, never removed here (the other machine may simply be behind).
        //    A different uid under a name we already have is taken to be the same mood; both machines settle on the lower uid.
        var moodId = new Dictionary<string, long>();   // uid → local id
        // Maps every incoming mood uid to a local id; the song and blend steps read this map.
        foreach (var m in r.Moods)
        {
            var local = Scalar<long?>("SELECT id FROM moods WHERE uid=$u", ("$u", m.Uid));
            // An unknown uid either joins a local mood of the same name, or is inserted unless a
            // local tombstone deleted it after its last edit; a skipped mood gets no map entry, so
            // song and blend links to it are dropped.
            if (local is null)
            {
                // The name match ignores case here too, through the NOCASE column.
                var clash = Scalar<long?>("SELECT id FROM moods WHERE name=$n", ("$n", m.Name));
                if (clash is not null)
                {
                    // Same name: the lower uid wins, so both machines agree on it.
                    var theirsHasTheName = string.CompareOrdinal(m.Uid, Scalar<string>("SELECT uid FROM moods WHERE id=$id", ("$id", clash))!) < 0;
                    // When their uid sorts lower, the local row takes it, so later merges in
                    // either direction match by uid; only the uid changes, not the local name,
                    // colour or sort.
                    if (theirsHasTheName) Exec("UPDATE moods SET uid=$u WHERE id=$id", ("$u", m.Uid), ("$id", clash));
                    moodId[m.Uid] = clash.Value;
                }
                else if (!Deleted("mood", m.Uid, m.UpdatedAt))
                {
                    // Inserted with their uid, sort and updated_at rather than now, so both copies
                    // compare equal on the next merge.
                    Exec("INSERT INTO moods(uid,name,color,sort,updated_at) VALUES($u,$n,$c,$s,$t)", ("$u", m.Uid), ("$n", m.Name), ("$c", m.Color), ("$s", m.Sort), ("$t", m.UpdatedAt));
                    moodId[m.Uid] = Scalar<long>("SELECT last_insert_rowid()");
                    // The mood is newer than any deletion we knew of, so that tombstone goes.
                    Exec("DELETE FROM tombstones WHERE kind='mood' AND key=$k", ("$k", m.Uid));
                    res.MoodsAdded++;
                }
            }
            else
            {
                // For a known uid, the map entry is set whether or not their copy is newer.
                moodId[m.Uid] = local.Value;
                var mine = Scalar<string>("SELECT updated_at FROM moods WHERE id=$id", ("$id", local))!;
                // Ties and older copies change nothing; only a strictly later updated_at wins.
                if (string.CompareOrdinal(m.UpdatedAt, mine) > 0)
                {
                    // Take their name unless another mood here already has it.
                    var taken = Scalar<long>("SELECT COUNT(*) FROM moods WHERE name=$n AND id<>$id", ("$n", m.Name), ("$id", local)) > 0;
                    // Colour, sort and timestamp are always taken, but the local name is kept when
                    // theirs would collide with another local mood.
                    Exec("UPDATE moods SET name=CASE WHEN $clash THEN name ELSE $n END, color=$c, sort=$s, updated_at=$t WHERE id=$id",
                        ("$clash", taken ? 1 : 0), ("$n", m.Name), ("$c", m.Color), ("$s", m.Sort), ("$t", m.UpdatedAt), ("$id", local));
                    res.MoodsChanged++;
                }
            }
        }

        // 2) TOMBSTONES from the other machine — a deletion that happened there is a deletion here.
        foreach (var t in r.Tombstones)
        {
            // Each kind deletes the local row only when it was last edited at or before the
            // deletion, so a later local edit survives; unknown kinds hit continue and are not
            // recorded.
            switch (t.Kind)
            {
                case "song":
                    var songUpdated = Scalar<string>("SELECT updated_at FROM songs WHERE id=$k", ("$k", t.Key));
                    // Deleting the song cascades to its mood links; its plays rows stay.
                    if (songUpdated is not null && string.CompareOrdinal(songUpdated, t.DeletedAt) <= 0) { Exec("DELETE FROM songs WHERE id=$k", ("$k", t.Key)); res.SongsRemoved++; }
                    break;
                case "mood":
                    var moodUpdated = Scalar<string>("SELECT updated_at FROM moods WHERE uid=$k", ("$k", t.Key));
                    // Deleting a mood cascades to its song links.
                    if (moodUpdated is not null && string.CompareOrdinal(moodUpdated, t.DeletedAt) <= 0) { Exec("DELETE FROM moods WHERE uid=$k", ("$k", t.Key)); res.MoodsRemoved++; }
                    break;
                case "blend":
                    var blendUpdated = Scalar<string>("SELECT updated_at FROM blends WHERE uid=$k", ("$k", t.Key));
                    // Blend removals are counted under BlendsChanged.
                    if (blendUpdated is not null && string.CompareOrdinal(blendUpdated, t.DeletedAt) <= 0) { Exec("DELETE FROM blends WHERE uid=$k", ("$k", t.Key)); res.BlendsChanged++; }
                    break;
                default:
                    continue;
            }
            // Remember it EVEN if we have nothing to delete yet — keyed by (kind,key) like the table, so a later snapshot listing a newer deletion for the same key still lands.
            if (!tomb.TryGetValue((t.Kind, t.Key), out var old) || string.CompareOrdinal(t.DeletedAt, old) > 0)
            {
                // Only a newer deletion time replaces a stored tombstone, so deleted_at never
                // moves backwards.
                Exec("INSERT OR REPLACE INTO tombstones(kind,key,deleted_at) VALUES($k,$key,$t)", ("$k", t.Kind), ("$key", t.Key), ("$t", t.DeletedAt));
                tomb[(t.Kind, t.Key)] = t.DeletedAt;
            }
        }

        // 3) SONGS
        foreach (var s in r.Songs)
        {
            // Step 2 has already merged their tombstones into tomb, so a deletion from either
            // machine can stop the song here.
            if (!YouTube.IsVideoId(s.Id) || Deleted("song", s.Id, s.UpdatedAt)) continue;   // deleted more recently than their last edit → it stays deleted
            // A null here means the song is new to this library.
            var updatedAt = Scalar<string>("SELECT updated_at FROM songs WHERE id=$id", ("$id", s.Id));
            // One parameter set serves both the insert and the full update below.
            var ps = new (string, object?)[]
            {
                ("$id", s.Id), ("$ti", s.Title), ("$ch", s.Channel), ("$la", s.Language), ("$er", s.Era),
                ("$ra", Math.Clamp(s.Rating, 0, 5)), ("$no", s.Note), ("$st", Math.Max(0, s.Start)), ("$en", s.End), ("$du", s.Duration),
                ("$vo", Math.Clamp(s.Volume, 10, 100)), ("$eb", s.EmbedBlocked ? 1 : 0), ("$ad", s.AddedAt),
                ("$pl", s.Plays), ("$lp", s.LastPlayed), ("$up", s.UpdatedAt),
            };
            if (updatedAt is null)
            {
                // New here: take their row as it is, moods included.
                Exec(@"INSERT INTO songs(id,title,channel,language,era,rating,note,start_s,end_s,duration_s,volume,embed_blocked,added_at,plays,last_played,updated_at)
VALUES($id,$ti,$ch,$la,$er,$ra,$no,$st,$en,$du,$vo,$eb,$ad,$pl,$lp,$up)", ps);
                // Links resolve through the step 1 map; uids with no local mood are dropped.
                LinkMoods(s.Id, s.Moods, moodId);
                // Any remaining tombstone is older than their edit, since Deleted ruled out a
                // newer one, so it is cleared.
                Exec("DELETE FROM tombstones WHERE kind='song' AND key=$k", ("$k", s.Id));
                res.SongsAdded++;
                continue;
            }

            // Listening is append-only, so plays and last-played only ever go up.
            Exec("UPDATE songs SET plays=MAX(plays,$pl), last_played=CASE WHEN last_played IS NULL OR ($lp IS NOT NULL AND $lp > last_played) THEN $lp ELSE last_played END WHERE id=$id",
                ("$pl", s.Plays), ("$lp", s.LastPlayed), ("$id", s.Id));

            // The play counter and last_played were merged above for every existing song by taking
            // the larger value (5 plays here and 7 in theirs leave 7, not 12); the other fields,
            // including moods, come from their copy only when its updated_at is strictly later.
            if (string.CompareOrdinal(s.UpdatedAt, updatedAt) > 0)
            {
                // added_at, plays and last_played are left out, and a null duration keeps the
                // local one; the filter drops the three parameters this UPDATE does not name.
                Exec(@"UPDATE songs SET title=$ti, channel=$ch, language=$la, era=$er, rating=$ra, note=$no, start_s=$st, end_s=$en,
  duration_s=COALESCE($du, duration_s), volume=$vo, embed_blocked=$eb, updated_at=$up WHERE id=$id", ps.Where(a => a.Item1 is not ("$ad" or "$pl" or "$lp")).ToArray());
                // Their mood set replaces the local one entirely.
                LinkMoods(s.Id, s.Moods, moodId);
                res.SongsUpdated++;
            }
        }

        // 4) BLENDS — their specs carry mood uids; map each back to a local id, or drop the part if this machine doesn't have that mood.
        foreach (var b in r.Blends)
        {
            // Blends deleted here after their last edit are skipped.
            if (Deleted("blend", b.Uid, b.UpdatedAt)) continue;
            // Their spec carries uids, each mapped to a local id through the step 1 map; parts
            // whose mood is not a string or has no mapping are dropped.
            var spec = MapBlendMoods(b.Spec, n => n.GetValueKind() == JsonValueKind.String && moodId.TryGetValue(n.GetValue<string>(), out var id) ? id : null);
            var updatedAt = Scalar<string>("SELECT updated_at FROM blends WHERE uid=$u", ("$u", b.Uid));
            // New blends and strictly newer copies are written; all others are left alone.
            if (updatedAt is null || string.CompareOrdinal(b.UpdatedAt, updatedAt) > 0)
            {
                var name = b.Name;
                // If another local blend already has the name, suffixes are tried from (2) upward,
                // so "Calm" becomes "Calm (2)", then "Calm (3)", until one is free.
                for (var n = 2; Scalar<long>("SELECT COUNT(*) FROM blends WHERE name=$n AND uid<>$u", ("$n", name), ("$u", b.Uid)) > 0; n++) name = $"{b.Name} ({n})";
                if (updatedAt is null) Exec("INSERT INTO blends(uid,name,spec,updated_at) VALUES($u,$n,$s,$t)", ("$u", b.Uid), ("$n", name), ("$s", spec), ("$t", b.UpdatedAt));
                else Exec("UPDATE blends SET name=$n, spec=$s, updated_at=$t WHERE uid=$u", ("$u", b.Uid), ("$n", name), ("$s", spec), ("$t", b.UpdatedAt));
                res.BlendsChanged++;
            }
        }

        // Nothing is saved until this commit.
        tx.Commit();
        return res;
    }

    /// <summary>Sets the song's mood membership to exactly <paramref name="uids"/>, resolved against <paramref name="moodId"/> (uid→local id from this same merge) or, failing that, the local moods table directly.</summary>
    void LinkMoods(string songId, IEnumerable<string> uids, Dictionary<string, long> moodId)
    {
        // Clears the song's links first, so afterwards it belongs to exactly the listed moods that
        // resolve.
        Exec("DELETE FROM song_moods WHERE song_id=$id", ("$id", songId));
        foreach (var u in uids)
        {
            // Uids missing from the map are looked up in the moods table; still unknown uids are
            // skipped.
            var local = moodId.TryGetValue(u, out var id) ? id : Scalar<long?>("SELECT id FROM moods WHERE uid=$u", ("$u", u));
            // OR IGNORE absorbs two uids that resolve to the same local mood.
            if (local is not null) Exec("INSERT OR IGNORE INTO song_moods(song_id,mood_id) VALUES($id,$m)", ("$id", songId), ("$m", local));
        }
    }

    public void ExportTo(string file)
    {
        // The full JSON is written next to the target first and then moved over it, so the target
        // path is replaced only once the whole snapshot is written.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Export(), SnapJson));
        File.Move(tmp, file, true);
    }

    public MergeResult ImportFrom(string file)
    {
        Snapshot r;
        // A null result becomes the empty-file error, and JSON or unsupported-type errors become a
        // user error; other exceptions, such as a missing file, pass through.
        try { r = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(file), SnapJson) ?? throw new UserError("That file is empty."); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { throw new UserError("That file is not a Moodline library."); }
        // Checks on app name and format happen inside Merge.
        return Merge(r);
    }

    // ---------- Backups

    public static string BackupDir => Path.Combine(Paths.DataDir, "backups");

    /// <summary>One per day, never more than two weeks of them.</summary>
    public void DailyBackup()
    {
        // Any failure, from the export to the pruning, is logged and swallowed, so a backup
        // problem never reaches the caller.
        try
        {
            Directory.CreateDirectory(BackupDir);
            // The name uses the local date, so a second call on the same day finds the file and
            // writes nothing.
            var path = Path.Combine(BackupDir, $"moodline-{DateTime.Now:yyyy-MM-dd}.moodline");
            // An empty library is not backed up.
            if (!File.Exists(path) && SongCount() > 0) ExportTo(path);
            // yyyy-MM-dd names sort by date, so skipping the 14 newest deletes everything older.
            foreach (var old in Directory.GetFiles(BackupDir, "moodline-*.moodline").OrderByDescending(f => f).Skip(14)) File.Delete(old);
        }
        catch (Exception ex) { Log.Write("Backup failed: " + ex.Message); }
    }
}
