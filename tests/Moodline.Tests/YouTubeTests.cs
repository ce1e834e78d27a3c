namespace Moodline.Tests;

public class YouTubeTests
{
    /// <summary>
    /// Input is trimmed, and v counts wherever it sits in the query. Channel paths, other hosts and
    /// a path too short to be an id give null.
    /// </summary>
    [Theory]
    [InlineData(" dQw4w9WgXcQ ", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ&list=PL123", "dQw4w9WgXcQ")]
    [InlineData("youtube.com/watch?feature=share&v=dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://youtu.be/dQw4w9WgXcQ?t=42", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/shorts/dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube-nocookie.com/embed/dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/live/dQw4w9WgXcQ?si=x", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/v/dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://m.youtube.com/watch?v=dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://music.youtube.com/watch?v=dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/playlist?list=PL123", null)]
    [InlineData("https://www.youtube.com/channel/dQw4w9WgXcQ", null)]
    [InlineData("https://vimeo.com/watch?v=dQw4w9WgXcQ", null)]
    [InlineData("https://youtu.be/short", null)]
    [InlineData("a song I like", null)]
    public void VideoIdReadsEveryKindOfLink(string text, string? id) => Assert.Equal(id, YouTube.VideoId(text));

    /// <summary>
    /// The list value is percent-decoded, an empty one gives null, and youtu.be links never yield a
    /// playlist.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/playlist?list=PLx%2Dy", "PLx-y")]
    [InlineData("https://music.youtube.com/watch?v=dQw4w9WgXcQ&list=RD1", "RD1")]
    [InlineData("https://youtu.be/dQw4w9WgXcQ?list=PL1", null)]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ&list=", null)]
    public void PlaylistIdReadsTheListParameter(string text, string? id) => Assert.Equal(id, YouTube.PlaylistId(text));

    /// <summary>
    /// Expects null, not an exception, when the service cannot be reached from the test run.
    /// </summary>
    [Fact]
    public async Task LookupAnswersNullWhenYouTubeCannotBeReached() => Assert.Null(await YouTube.Lookup("dQw4w9WgXcQ"));
}
