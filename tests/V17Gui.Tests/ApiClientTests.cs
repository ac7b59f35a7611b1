/*
 * Integration tests that drive ApiClient against a backend holding a sample workspace. They read
 * the workspace, apply a move and a trim through the ops route and check the stored results.
 * Failures are expected to surface as HttpRequestException carrying the backend's text.
 */
namespace V17Gui.Tests;

/// <summary>
/// Test classes in one xUnit collection never run in parallel, which matters because these tests
/// change the shared workspace.
/// </summary>
[Collection("stand-in")]
public class ApiClientTests
{
    private readonly ApiClient _api = new();

    private static ClipDto Clip(WorkspaceDto ws, string id) =>
        ws.Timelines["tl-main"].Tracks.SelectMany(t => t.Clips).Single(c => c.Id == id);

    [Fact]
    public async Task GetWorkspace_reads_the_sample_with_tick_times()
    {
        var ws = await _api.GetWorkspaceAsync();
        var tl = ws.Timelines["tl-main"];
        Assert.Equal(new[] { "v2", "v1", "a1", "s1", "s2", "mk" }, tl.Tracks.Select(t => t.Id));
        Assert.Equal(25, tl.Fps);
        // Clip times come back as tick counts, not seconds.
        Assert.Equal(60000, Clip(ws, "s-hello").TlStart);
        Assert.Equal("#8C5E2E", Clip(ws, "c-broll").Color);
        Assert.Equal(1.5, Clip(ws, "c-phone").Speed);
        Assert.Equal(3600000, ws.Media["m-interview"].Duration);
        Assert.Equal(new[] { "tl-main", "tl-extra" }, ws.Groups["g-compare"].Members.Select(m => m.TimelineId));
        Assert.Equal("resolved", ws.Issues["i-2"].Status);
        Assert.Equal("mk-peak", ws.Notes["n-2"].Anchor.ClipId);
    }

    [Fact]
    public async Task Move_onto_another_track_takes_the_linked_partner_along()
    {
        // Start is given in seconds; the assertions below expect it stored as Ticks.FromSec(20).
        await _api.ApplyOpsAsync(new[] { new Operation { Type = "clip.move", TimelineId = "tl-main", ClipId = "c-interview", Start = 20, TrackId = "v2" } });
        var ws = await _api.GetWorkspaceAsync();
        var tracks = ws.Timelines["tl-main"].Tracks;
        var moved = Assert.Single(tracks.Single(t => t.Id == "v2").Clips, c => c.Id == "c-interview");
        Assert.Equal("v2", moved.TrackId);
        Assert.DoesNotContain(tracks.Single(t => t.Id == "v1").Clips, c => c.Id == "c-interview");
        Assert.Equal(Ticks.FromSec(20), moved.TlStart);
        // The linked audio partner follows to the same start, and the timeline's duration becomes
        // the moved clip's end.
        Assert.Equal(moved.TlStart, Clip(ws, "a-interview").TlStart);
        Assert.Equal(moved.TlStart + moved.TlDur, ws.Timelines["tl-main"].Duration);
    }

    [Fact]
    public async Task Trim_of_the_linked_video_carries_over_to_its_audio()
    {
        await _api.ApplyOpsAsync(new[] { new Operation { Type = "clip.trim", TimelineId = "tl-main", ClipId = "c-interview", Start = 1, Dur = 3.5, SrcStart = 2 } });
        var audio = Clip(await _api.GetWorkspaceAsync(), "a-interview");
        // Each seconds value of the op turns up on the audio partner converted to ticks.
        Assert.Equal((Ticks.FromSec(1), Ticks.FromSec(3.5), Ticks.FromSec(2)), (audio.TlStart, audio.TlDur, audio.SrcStart));
    }

    [Fact]
    public async Task Op_for_an_unknown_clip_throws_with_the_reason()
    {
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() =>
            _api.ApplyOpsAsync(new[] { new Operation { Type = "clip.move", TimelineId = "tl-main", ClipId = "nope", Start = 1 } }));
        // The exception message is the response text that Check copies in.
        Assert.Equal("unknown clip: nope", ex.Message);
    }

    [Fact]
    public Task CreateTask_reaches_the_route() => _api.CreateTaskAsync("粗剪", "把采访剪到三分钟");
}
