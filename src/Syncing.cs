using System.Text.Json.Serialization;

namespace Moodline;

/// <summary>Everything needed to rebuild a library somewhere else.</summary>
public class Snapshot
{
    /// <summary>
    /// Merge accepts only format 1.
    /// </summary>
    public int Format { get; set; } = 1;
    public string App { get; set; } = Brand.Name;
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string ExportedAt { get; set; } = "";
    public List<SnapMood> Moods { get; set; } = new();
    public List<SnapSong> Songs { get; set; } = new();
    public List<SnapBlend> Blends { get; set; } = new();
    public List<SnapTomb> Tombstones { get; set; } = new();
}

public class SnapMood { public string Uid { get; set; } = ""; public string Name { get; set; } = ""; public string Color { get; set; } = ""; public int Sort { get; set; } public string UpdatedAt { get; set; } = ""; }

public class SnapSong
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Language { get; set; } = "";
    public string Era { get; set; } = "";
    public int Rating { get; set; }
    public string Note { get; set; } = "";
    public double Start { get; set; }
    public double? End { get; set; }
    public double? Duration { get; set; }
    public int Volume { get; set; } = 100;
    public bool EmbedBlocked { get; set; }
    public string AddedAt { get; set; } = "";
    public int Plays { get; set; }
    public string? LastPlayed { get; set; }
    /// <summary>
    /// Same 'Z' format as the database; Merge compares it as a plain string.
    /// </summary>
    public string UpdatedAt { get; set; } = "";
    public List<string> Moods { get; set; } = new();      // mood UIDs — ids are local and would merge with the wrong mood
}

/// <summary>A blend's spec, with mood IDs replaced by mood UIDs — see Db.Export/MapBlendMoods.</summary>
public class SnapBlend { public string Uid { get; set; } = ""; public string Name { get; set; } = ""; public string Spec { get; set; } = "{}"; public string UpdatedAt { get; set; } = ""; }

/// <summary>A deletion, kept so it can travel to other machines.</summary>
/// <remarks>Merge is newest-edit-wins per item: a tombstone only wins over a copy whose own updated_at is not later than the deletion.</remarks>
public class SnapTomb { public string Kind { get; set; } = ""; public string Key { get; set; } = ""; public string DeletedAt { get; set; } = ""; }

/// <summary>What an import did — shown in the toast, because "it worked" is not feedback.</summary>
public class MergeResult
{
    public int SongsAdded, SongsUpdated, SongsRemoved, MoodsAdded, MoodsChanged, MoodsRemoved, BlendsChanged;
    /// <summary>
    /// Zero means the import changed nothing.
    /// </summary>
    public int Total => SongsAdded + SongsUpdated + SongsRemoved + MoodsAdded + MoodsChanged + MoodsRemoved + BlendsChanged;
}
