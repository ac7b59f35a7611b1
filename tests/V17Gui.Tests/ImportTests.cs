/*
 * Tests the import route by generating real media with ffmpeg in the fixture's folder and checking
 * the timeline it returns.
 */
namespace V17Gui.Tests;

[Collection("stand-in")]
public class ImportTests(StandIn standIn)
{
    private readonly ApiClient _api = new();

    [Fact]
    public async Task Import_lays_the_files_end_to_end_and_links_picture_with_sound()
    {
        Directory.CreateDirectory(Path.Combine(standIn.Dir, "shoot"));
        // a.mp4 holds 2 s of 25 fps test picture plus a sine, and b.wav holds 1 s of sine only, so
        // the import yields one video clip and two audio clips.
        standIn.Ffmpeg("shoot/a.mp4", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=25:duration=2", "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "mpeg4", "-c:a", "aac");
        standIn.Ffmpeg("shoot/b.wav", "-f", "lavfi", "-i", "sine=duration=1");
        var tl = await _api.ImportAsync(Path.Combine(standIn.Dir, "shoot"));

        Assert.Equal(("shoot", 25.0), (tl.Name, tl.Fps));
        Assert.Equal(new[] { "video", "audio" }, tl.Tracks.Select(t => t.Kind));
        var video = Assert.Single(tl.Tracks[0].Clips);
        var (audioA, audioB) = (tl.Tracks[1].Clips[0], tl.Tracks[1].Clips[1]);
        Assert.Equal((video.Id, audioA.Id), (audioA.LinkId, video.LinkId));
        Assert.Equal("", audioB.LinkId);
        // End to end: a's picture and sound both start at 0, and b's sound starts where a's sound
        // ends.
        Assert.Equal((0L, 0L, audioA.TlDur), (video.TlStart, audioA.TlStart, audioB.TlStart));
        // The ranges allow for small differences in the lengths of encoded audio.
        Assert.InRange(Ticks.Sec(audioA.TlDur), 1.95, 2.1);
        Assert.InRange(Ticks.Sec(audioB.TlDur), 0.99, 1.01);
        Assert.Contains(tl.Id, (await _api.GetWorkspaceAsync()).Timelines.Keys);
    }

    [Fact]
    public async Task Import_of_a_folder_without_media_throws_with_the_reason()
    {
        var empty = Directory.CreateDirectory(Path.Combine(standIn.Dir, "empty")).FullName;
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => _api.ImportAsync(empty));
        Assert.Equal($"no media in folder: {empty}", ex.Message);
    }
}
