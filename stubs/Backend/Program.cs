// Stand-in for the program's backend (the real one can't be had here): a small ASP.NET Core
// minimal API that keeps one workspace in memory, loaded from workspace.json or --workspace.
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5317
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

const double Tps = 120000;
var app = WebApplication.CreateBuilder(args).Build();
var ws = JsonNode.Parse(File.ReadAllText(app.Configuration["workspace"] ?? Path.Combine(AppContext.BaseDirectory, "workspace.json")))!.AsObject();
var gate = new object();

app.MapGet("/api/workspace", () =>
{
    lock (gate) return Results.Text(ws.ToJsonString(), "application/json");
});

app.MapPost("/api/ops", (JsonArray ops) =>
{
    lock (gate)
        foreach (var op in ops)
            if (Apply(op!.AsObject()) is { } reason) return Results.Text(reason, statusCode: 400);
    return Results.Ok();
});

// Media work is Debian's ffmpeg: an unknown id or a file it cannot read answers 404.
app.MapGet("/api/media/{id}/strip", async (string id, double start, double interval, int count, int w, int h) =>
{
    if (MediaPath(id) is not { } path) return Results.Text($"unknown media: {id}", statusCode: 404);
    var (ok, png, error) = await Run("ffmpeg", "-nostdin", "-v", "error", "-ss", start.ToString(CultureInfo.InvariantCulture), "-i", path,
        "-vf", string.Create(CultureInfo.InvariantCulture, $"fps=1/{interval},scale={w}:{h},tile={count}x1"), "-frames:v", "1", "-f", "image2pipe", "-c:v", "png", "-");
    return ok ? Results.Bytes(png, "image/png") : Results.Text($"cannot read {id}: {error}", statusCode: 404);
});

// 50 [min, max] pairs a second of mono PCM, scaled to -1..1.
app.MapGet("/api/media/{id}/waveform", async (string id) =>
{
    if (MediaPath(id) is not { } path) return Results.Text($"unknown media: {id}", statusCode: 404);
    const int rate = 8000, perBucket = rate / 50;
    var (ok, pcm, error) = await Run("ffmpeg", "-nostdin", "-v", "error", "-i", path, "-vn", "-ac", "1", "-ar", rate.ToString(), "-f", "s16le", "-");
    if (!ok) return Results.Text($"cannot read {id}: {error}", statusCode: 404);
    var samples = pcm.Length / 2;
    var buckets = new List<float[]>();
    for (var i = 0; i < samples; i += perBucket)
    {
        float min = 1, max = -1;
        for (var k = i; k < Math.Min(samples, i + perBucket); k++)
        {
            var v = BitConverter.ToInt16(pcm, 2 * k) / 32768f;
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }
        buckets.Add(new[] { min, max });
    }
    return Results.Json(buckets);
});

app.Run();

string? MediaPath(string id)
{
    lock (gate) return (string?)ws["media"]?[id]?["path"];
}

// Runs a program to its end; ok when it exits 0 and wrote something.
static async Task<(bool ok, byte[] output, string error)> Run(string exe, params string[] args)
{
    var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var a in args) psi.ArgumentList.Add(a);
    using var p = Process.Start(psi)!;
    var error = p.StandardError.ReadToEndAsync();
    var output = new MemoryStream();
    await p.StandardOutput.BaseStream.CopyToAsync(output);
    await p.WaitForExitAsync();
    return (p.ExitCode == 0 && output.Length > 0, output.ToArray(), (await error).Trim());
}

// clip.move and clip.trim as the canvas previews them (TimelineCanvas.SyncLinkedPreview): a move
// gives the linked partner the same start; a trim of a video clip copies start, duration, source
// start and speed to an audio partner. The timeline's duration is then its latest clip end.
string? Apply(JsonObject op)
{
    var type = (string?)op["type"];
    if (type is not ("clip.move" or "clip.trim")) return $"unknown op type: {type}";
    if (ws["timelines"]?[(string?)op["timelineId"] ?? ""] is not JsonObject tl) return $"unknown timeline: {op["timelineId"]}";
    var tracks = tl["tracks"]!.AsArray().Select(t => t!.AsObject()).ToList();
    var clips = tracks.SelectMany(t => t["clips"]!.AsArray().Select(c => c!.AsObject())).ToList();
    var clip = clips.Find(c => (string?)c["id"] == (string?)op["clipId"]);
    if (clip is null) return $"unknown clip: {op["clipId"]}";
    if (type == "clip.move" && (string?)op["trackId"] is { } trackId)
    {
        if (tracks.Find(t => (string?)t["id"] == trackId) is not { } dest) return $"unknown track: {trackId}";
        clip.Parent!.AsArray().Remove(clip);
        dest["clips"]!.AsArray().Add(clip);
        clip["trackId"] = trackId;
    }
    clip["tlStart"] = Ticks(op["start"]);
    if (type == "clip.trim")
    {
        if (op["dur"] is { } dur) clip["tlDur"] = Ticks(dur);
        if (op["srcStart"] is { } src) clip["srcStart"] = Ticks(src);
    }
    var partner = clips.Find(c => c != clip && (string?)c["id"] == (string?)clip["linkId"]);
    if (partner is not null && (type == "clip.move" || ((string?)clip["kind"] == "video" && (string?)partner["kind"] == "audio")))
    {
        partner["tlStart"] = (long)clip["tlStart"]!;
        if (type == "clip.trim")
        {
            partner["tlDur"] = (long)clip["tlDur"]!;
            partner["srcStart"] = (long?)clip["srcStart"] ?? 0;
            partner["speed"] = (double?)clip["speed"] ?? 1;
        }
    }
    tl["duration"] = clips.Select(c => (long)c["tlStart"]! + (long)c["tlDur"]!).DefaultIfEmpty(0).Max();
    return null;
}

static long Ticks(JsonNode? sec) => (long)Math.Round((double)sec! * Tps);
