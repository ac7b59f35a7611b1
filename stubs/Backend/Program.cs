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
var tasks = new Dictionary<string, JsonObject>();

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

// Every file of the folder that ffprobe reads becomes a media asset, and all of them stand end to
// end, in name order, on one new timeline: a video clip for a picture, an audio clip for sound,
// linked both ways when a file has both.
app.MapPost("/api/import", async (JsonObject body) =>
{
    var dir = (string?)body["dir"] ?? "";
    var files = Directory.Exists(dir) ? Directory.GetFiles(dir).Order(StringComparer.Ordinal).ToList() : new();
    var key = Guid.NewGuid().ToString("N")[..8];
    var (videoTrack, audioTrack) = (new JsonArray(), new JsonArray());
    var media = new List<JsonObject>();
    double? fps = null;
    long cursor = 0;
    foreach (var file in files)
    {
        var (ok, json, _) = await Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_type,width,height,r_frame_rate:format=duration", "-of", "json", file);
        if (!ok || JsonNode.Parse(json) is not { } probe) continue;
        var streams = probe["streams"]?.AsArray().Select(s => s!.AsObject()).ToList() ?? new();
        var video = streams.Find(s => (string?)s["codec_type"] == "video");
        var hasAudio = streams.Any(s => (string?)s["codec_type"] == "audio");
        if (video is null && !hasAudio) continue;
        var dur = (long)Math.Round(double.Parse((string?)probe["format"]?["duration"] ?? "0", CultureInfo.InvariantCulture) * Tps);
        var id = $"m-{key}-{media.Count}";
        media.Add(new JsonObject { ["id"] = id, ["path"] = Path.GetFullPath(file), ["width"] = (int?)video?["width"] ?? 0, ["height"] = (int?)video?["height"] ?? 0, ["duration"] = dur, ["indexed"] = false, ["proxied"] = false });
        if (video is not null && fps is null && ((string?)video["r_frame_rate"])?.Split('/') is [var num, var den] && double.Parse(den) > 0)
            fps = double.Parse(num) / double.Parse(den);
        var label = Path.GetFileName(file);
        if (video is not null) videoTrack.Add(Clip($"{id}-v", $"{key}-v", "video", label, id, cursor, dur, hasAudio ? $"{id}-a" : ""));
        if (hasAudio) audioTrack.Add(Clip($"{id}-a", $"{key}-a", "audio", label, id, cursor, dur, video is not null ? $"{id}-v" : ""));
        cursor += dur;
    }
    if (media.Count == 0) return Results.Text($"no media in folder: {dir}", statusCode: 400);
    var tl = new JsonObject
    {
        ["id"] = $"tl-{key}", ["name"] = Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)), ["fps"] = fps ?? 30, ["duration"] = cursor,
        ["tracks"] = new JsonArray(
            new JsonObject { ["id"] = $"{key}-v", ["kind"] = "video", ["name"] = "V1", ["clips"] = videoTrack },
            new JsonObject { ["id"] = $"{key}-a", ["kind"] = "audio", ["name"] = "A1", ["clips"] = audioTrack }),
    };
    lock (gate)
    {
        foreach (var m in media) ws["media"]![(string)m["id"]!] = m;
        ws["timelines"]![$"tl-{key}"] = tl;
        return Results.Text(tl.ToJsonString(), "application/json");
    }
});

app.MapPost("/api/tasks", (JsonObject task) =>
{
    lock (gate)
    {
        var id = $"task-{tasks.Count + 1}";
        tasks[id] = task;
        return Results.Json(new { id });
    }
});

app.Run();

static JsonObject Clip(string id, string trackId, string kind, string label, string sourceId, long start, long dur, string linkId) => new()
{
    ["id"] = id, ["trackId"] = trackId, ["kind"] = kind, ["label"] = label, ["sourceId"] = sourceId,
    ["tlStart"] = start, ["tlDur"] = dur, ["srcStart"] = 0, ["speed"] = 1, ["linkId"] = linkId,
};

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
