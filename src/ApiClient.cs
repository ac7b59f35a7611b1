/*
 * Wraps every backend call the GUI makes: each request goes to the base address and passes through
 * Check, and JSON bodies are read and written with one shared set of web-style options. Workspace
 * reads, op posts, imports and task creation use paths relative to that base. StripUrl instead
 * builds a full address, which GetBytesAsync fetches as given.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace V17Gui;

/// <summary>
/// HTTP client of the backend, at V17_API (default http://127.0.0.1:5317). A non-success answer
/// throws an exception whose message is the answer's text.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Web defaults give camelCase names in both directions. Null properties are left out when
    /// writing, so an Operation sends only those of TrackId, Dur and SrcStart that are set.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly string _base = (Environment.GetEnvironmentVariable("V17_API") ?? "http://127.0.0.1:5317").TrimEnd('/');
    private readonly HttpClient _http = new();

    public async Task<WorkspaceDto> GetWorkspaceAsync() => (await GetJsonAsync<WorkspaceDto>("/api/workspace"))!;

    public Task ApplyOpsAsync(IEnumerable<Operation> ops) => PostAsync("/api/ops", ops);

    /// <summary>
    /// Numbers are formatted with the invariant culture, so 1.5 stays "1.5" under a comma-decimal
    /// culture. The id is escaped, so "m 1" becomes "m%201".
    /// </summary>
    public string StripUrl(string sourceId, double startSec, double intervalSec, int count, int w, int h) =>
        string.Create(CultureInfo.InvariantCulture, $"{_base}/api/media/{Uri.EscapeDataString(sourceId)}/strip?start={startSec}&interval={intervalSec}&count={count}&w={w}&h={h}");

    public async Task<byte[]> GetBytesAsync(string url) => await (await Check(await _http.GetAsync(url))).Content.ReadAsByteArrayAsync();

    public Task<float[][]?> GetWaveformAsync(string assetId) => GetJsonAsync<float[][]>($"/api/media/{Uri.EscapeDataString(assetId)}/waveform");

    public async Task<TimelineDto> ImportAsync(string dir) => (await (await PostAsync("/api/import", new { dir })).Content.ReadFromJsonAsync<TimelineDto>(Json))!;

    public Task CreateTaskAsync(string name, string description) => PostAsync("/api/tasks", new { name, description });

    private async Task<HttpResponseMessage> PostAsync(string path, object body) => await Check(await _http.PostAsJsonAsync(_base + path, body, Json));

    private async Task<T?> GetJsonAsync<T>(string path) => await (await Check(await _http.GetAsync(_base + path))).Content.ReadFromJsonAsync<T>(Json);

    private static async Task<HttpResponseMessage> Check(HttpResponseMessage r)
    {
        // The response text becomes the message and the status code is kept, so the caller sees
        // the backend's own reason, such as "unknown clip: nope".
        if (!r.IsSuccessStatusCode) throw new HttpRequestException(await r.Content.ReadAsStringAsync(), null, r.StatusCode);
        return r;
    }
}
