namespace Moodline;

/// <summary>One saved listening mix. Spec holds Parts/MinRating/NotPlayedDays/Languages/Eras.</summary>
public class Blend
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public List<BlendPart> Parts { get; set; } = new();
    public int MinRating { get; set; }
    public int NotPlayedDays { get; set; }
    public List<string> Languages { get; set; } = new();
    public List<string> Eras { get; set; } = new();
}
