/*
 * Tests the media routes on a generated asset "tone": a thumbnail strip returned as one PNG, and a
 * waveform returned as value pairs.
 */
using System.Buffers.Binary;

namespace V17Gui.Tests;

[Collection("stand-in")]
public class MediaTests(StandIn standIn)
{
    private readonly ApiClient _api = new();

    /// <summary>The asset "tone": 4 s of test picture with a 440 Hz sine.</summary>
    private void MakeTone()
    {
        // The file is created once, and later tests in the class reuse it.
        if (!File.Exists(Path.Combine(standIn.Dir, "tone.mp4")))
            standIn.Ffmpeg("tone.mp4", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=25:duration=4", "-f", "lavfi", "-i", "sine=frequency=440:duration=4", "-c:v", "mpeg4", "-c:a", "aac");
    }

    [Fact]
    public async Task Strip_is_one_png_of_count_tiles_side_by_side()
    {
        MakeTone();
        var png = await _api.GetBytesAsync(_api.StripUrl("tone", 1.0, 0.5, 4, 96, 54));
        Assert.Equal("PNG"u8.ToArray(), png[1..4]);
        // Bytes 16 and 20 of a PNG hold the IHDR width and height; four 96-pixel tiles side by
        // side give 384 by 54.
        Assert.Equal((384, 54), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
    }

    [Fact]
    public async Task Waveform_has_fifty_pairs_a_second_and_the_tone_is_not_silent()
    {
        MakeTone();
        var pairs = (await _api.GetWaveformAsync("tone"))!;
        // Four seconds at fifty pairs a second is about 200.
        Assert.InRange(pairs.Length, 195, 205);
        Assert.All(pairs, p => Assert.All(p, v => Assert.InRange(v, -1f, 1f)));
        // Skipping ten pairs at each end leaves out the first and last 0.2 s.
        Assert.All(pairs[10..190], p => Assert.True(p[1] - p[0] > 0.1));
    }

    [Fact]
    public async Task Unknown_media_throws() =>
        Assert.Equal("unknown media: nope", (await Assert.ThrowsAsync<HttpRequestException>(() => _api.GetWaveformAsync("nope"))).Message);
}
