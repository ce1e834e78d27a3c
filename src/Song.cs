namespace Moodline;

/// <summary>A track.</summary>
public sealed class Song
{
    /// The id the player plays with.
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Language { get; set; } = "";
    public string Era { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>
    /// Defaults to 100 for a track that never had its volume changed.
    /// </summary>
    public int Volume { get; set; } = 100;
    public string AddedAt { get; set; } = "";
    public int Rating { get; set; }

    /// Where playback starts and ends, in seconds.
    /// <see cref="End"/> null means "till the end of the video".
    public double Start { get; set; }
    public double? End { get; set; }

    /// Length in seconds, or null when not known.
    public double? Duration { get; set; }

    /// A video that refuses to embed, so it can never play here.
    public bool EmbedBlocked { get; set; }

    public int Plays { get; set; }
    /// <summary>
    /// No initializer, so this stays null until set, unlike the other strings.
    /// </summary>
    public string LastPlayed { get; set; }

    /// Which mood was on when the track was picked, or null.
    public long? Via { get; set; }

    /// <summary>A track can be in more than one mood at once.</summary>
    public List<long> Moods { get; set; } = new();
}

/// <summary>A blend's inputs.</summary>
public sealed class Blend
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public List<BlendPart> Parts { get; set; } = new();
    /// <summary>
    /// Zero is the default; the filters below are empty lists or zero unless set.
    /// </summary>
    public int MinRating { get; set; }

    public List<string> Languages { get; set; } = new();
    public List<string> Eras { get; set; } = new();
    public int NotPlayedDays { get; set; }
}

public sealed class BlendPart
{
    public long Mood { get; set; }
    /// <summary>
    /// Relative weight of this mood among the blend's parts.
    /// </summary>
    public int Weight { get; set; }
}

/// <summary>
/// A mood.
///
/// Count and Seconds are not stored, they are counted from the library.
/// </summary>
public sealed class Mood
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public int Sort { get; set; }
    /// <summary>
    /// Filled by counting the library, so a value assigned here is not persisted.
    /// </summary>
    public int Count { get; set; }
    public double Seconds { get; set; }
}
