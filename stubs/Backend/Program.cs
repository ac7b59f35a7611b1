// Stand-in for the program's backend (the real one can't be had here): a small ASP.NET Core
// minimal API that keeps one workspace in memory, loaded from workspace.json or --workspace.
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5317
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

app.Run();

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
