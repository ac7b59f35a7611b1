using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace V17Gui.Tests;

/// <summary>
/// Starts the backend stand-in on a free loopback port with a copy of the sample workspace, plus
/// the asset "tone" whose file the media tests make, and points V17_API at it.
/// </summary>
public sealed class StandIn : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("v17-").FullName;
    private readonly Process _proc;

    public StandIn()
    {
        var ws = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "workspace.json")))!;
        ws["media"]!["tone"] = new JsonObject { ["id"] = "tone", ["path"] = Path.Combine(Dir, "tone.mp4") };
        var file = Path.Combine(Dir, "workspace.json");
        File.WriteAllText(file, ws.ToJsonString());
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        _proc = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Backend.dll"), "--urls", url, "--workspace", file, "--Logging:LogLevel:Default=Warning" },
        })!;
        Environment.SetEnvironmentVariable("V17_API", url);
        using var http = new HttpClient();
        for (var tries = 0; ; tries++)
        {
            try { http.GetAsync(url + "/api/workspace").Result.EnsureSuccessStatusCode(); return; }
            catch when (tries < 150 && !_proc.HasExited) { Thread.Sleep(200); }
        }
    }

    /// <summary>Runs Debian's ffmpeg in the stand-in's folder to make a test file.</summary>
    public void Ffmpeg(string name, params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { ArgumentList = { "-y", "-v", "error" } };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(Path.Combine(Dir, name));
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    public void Dispose()
    {
        _proc.Kill(true);
        Directory.Delete(Dir, true);
    }
}

[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StandIn>;
