using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace V17Gui;

// Per-frame thumbnail strips: one backend image per run of visible tiles, sliced into
// per-frame tiles and kept in a bounded LRU cache keyed by source, start, step and size.
// A newer request for the same source supersedes older queued ones.
public partial class TimelineCanvas
{
    /// <summary>
    /// Tiles can be fewer than Count when the image was narrower. Lookups go by Count, and drawing
    /// skips the missing tiles.
    /// </summary>
    private sealed class StripArt
    {
        public ImageSource[] Tiles = Array.Empty<ImageSource>();
        public int StartIndex;
        public int Count;
        public long LastUsed;
    }
    private readonly Dictionary<string, List<StripArt>> _strips = new();
    private readonly object _stripLock = new();
    private sealed class StripJob
    {
        public string Token = "";     // SetKey + start + count, for dedupe
        public string SetKey = "";
        public string SourceId = "";
        public double SrcStartSec;
        public double Interval;
        public int Start, Count, W, H;
        public int Epoch;
    }
    private static int StripThumbWidth => 96;
    /// <summary>
    /// Requested tiles are 96 px wide, with the height taken from the aspect and at least 16 px: 54
    /// px for 16:9.
    /// </summary>
    private static int StripThumbHeight(MediaAssetDto asset)
    {
        double ar = AssetAspect(asset);
        return Math.Max(16, (int)Math.Round(StripThumbWidth / ar));
    }
    private readonly List<StripJob> _stripQueue = new();
    private readonly HashSet<string> _stripQueued = new();                  // tokens waiting in queue
    private readonly Dictionary<string, string> _stripLatest = new();       // sourceId -> newest token
    private bool _stripWorkerRunning;
    private long _stripTick;                                                // LRU timestamps
    private const int StripCap = 48;
    private static string StripSetKey(ClipVm c, MediaAssetDto asset, double stepSec, double speed, int w, int h)
    {
        // Speed changes frame spacing, so it is part of the key. Keep this coarse enough
        // to share work while panning/zooming, but fine enough that speed actually works.
        long startMs = (long)Math.Round(Ticks.Sec(c.SrcStart) * 1000.0);
        // Step times speed is kept in whole milliseconds, at least 1. Since the key holds the
        // clip's source start, a left trim changes the key and leads to new fetches.
        long stepMs = (long)Math.Max(1, Math.Round(stepSec * speed * 1000.0));
        return $"{c.SourceId}:{startMs}:{stepMs}:{w}:{h}:{asset.Width}x{asset.Height}";
    }
    /// <summary>
    /// Any cached strip covering the whole range qualifies. Among several, the one starting latest
    /// wins.
    /// </summary>
    private StripArt? FindStrip(ClipVm c, MediaAssetDto asset, int startIndex, int count, double stepSec, double speed)
    {
        string setKey = StripSetKey(c, asset, stepSec, speed, StripThumbWidth, StripThumbHeight(asset));
        if (!_strips.TryGetValue(setKey, out var set)) return null;
        StripArt? best = null;
        foreach (var art in set)
        {
            if (art.StartIndex <= startIndex && art.StartIndex + art.Count >= startIndex + count)
            {
                if (best == null || art.StartIndex >= best.StartIndex) best = art;
            }
        }
        if (best != null)
        {
            // Mark the cached strip as recently used (LRU) so EvictStrips keeps what is on screen.
            best.LastUsed = ++_stripTick;
        }
        return best;
    }
    private void EnsureStrip(ClipVm c, MediaAssetDto asset, int startIndex, int count, double stepSec, double speed)
    {
        if (Api is null || count <= 0) return;
        count = Math.Min(StripCap, count);
        startIndex = Math.Max(0, startIndex);
        int w = StripThumbWidth;
        int h = StripThumbHeight(asset);
        string setKey = StripSetKey(c, asset, stepSec, speed, w, h);
        string token = setKey + ":" + startIndex + ":" + count;
        // Source time of the first tile: source start 2 s, index 10, step 0.5 s and speed 2 give
        // 12 s.
        double srcStart = Ticks.Sec(c.SrcStart) + startIndex * stepSec * speed;
        var job = new StripJob
        {
            Token = token,
            SetKey = setKey,
            SourceId = c.SourceId,
            SrcStartSec = srcStart,
            Interval = stepSec * speed,
            Start = startIndex,
            Count = count,
            W = w, H = h,
            Epoch = _thumbEpoch,
        };
        lock (_stripLock)
        {
            // Updated before the dedupe check, so even a repeated request marks itself newest.
            // Older queued jobs for this source are then skipped.
            _stripLatest[c.SourceId] = token;
            if (!_stripQueued.Add(token)) return;
            _stripQueue.Add(job);
            // Cap the queue: if scrubbing/zoom piles up old slices, drop the oldest
            // so newest work is never starved behind a backlog of stale slices.
            if (_stripQueue.Count > 64)
            {
                var dropped = _stripQueue[0];
                _stripQueue.RemoveAt(0);
                _stripQueued.Remove(dropped.Token);
            }
        }
        PumpStrip();
    }
    /// <summary>
    /// The running flag is set and cleared under the lock, so at most one worker exists. A job
    /// queued after the worker exits starts a new worker through the PumpStrip call that follows
    /// it.
    /// </summary>
    private void PumpStrip()
    {
        lock (_stripLock)
        {
            if (_stripWorkerRunning || _stripQueue.Count == 0) return;
            _stripWorkerRunning = true;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                StripJob? job;
                lock (_stripLock)
                {
                    if (_stripQueue.Count == 0) { _stripWorkerRunning = false; break; }
                    job = _stripQueue[0];
                    _stripQueue.RemoveAt(0);
                    _stripQueued.Remove(job.Token);
                    // Skip if a newer thumbnail request for this same source already
                    // superseded it so we never download the older slice.
                    if (_stripLatest.GetValueOrDefault(job.SourceId) != job.Token) continue;
                }
                var api = Api;
                if (api is null) continue;
                byte[]? bytes = null;
                try { bytes = await api.GetBytesAsync(api.StripUrl(job.SourceId, job.SrcStartSec, job.Interval, job.Count, job.W, job.H)); }
                catch { continue; }
                await VM.Ui.BeginInvoke(() =>
                {
                    try
                    {
                        // Any zoom or pan since the request drops the result.
                        if (job.Epoch != _thumbEpoch) return;
                        // Backstop: drop the result if a newer request has superseded it.
                        lock (_stripLock) { if (_stripLatest.GetValueOrDefault(job.SourceId) != job.Token) return; }
                        var img = BitmapFactory.FromBytes(bytes!);
                        img.Freeze();
                        // An image smaller than one tile is ignored.
                        if (img.PixelWidth < job.W || img.PixelHeight < job.H) return;
                        // Slice the server's strip (frames of W x H side by side) into
                        // per-frame tiles.
                        int tilesOut = Math.Min(job.Count, img.PixelWidth / job.W);
                        var art = new StripArt { StartIndex = job.Start, Count = job.Count };
                        art.Tiles = new ImageSource[tilesOut];
                        for (int i = 0; i < tilesOut; i++)
                        {
                            var crop = new CroppedBitmap(img, new Int32Rect(i * job.W, 0, job.W, job.H));
                            crop.Freeze();
                            art.Tiles[i] = crop;
                        }
                        if (!_strips.TryGetValue(job.SetKey, out var list)) _strips[job.SetKey] = list = new List<StripArt>();
                        list.Add(art);
                        art.LastUsed = ++_stripTick;    // just loaded + immediately used -> freshest
                        EvictStrips();                  // enforce the fixed memory cap
                        InvalidateVisual();
                    }
                    catch { /* image decode failed: skip */ }
                });
            }
        });
    }
    private void EvictStrips()
    {
        // Enforce a fixed memory cap of 48 cached strips in total. Evict the
        // least-recently-used strip (not insertion order) so scrub keeps what is
        // actually on screen. Dropping the reference releases the frozen tile buffers.
        int total = 0;
        foreach (var list in _strips.Values) total += list.Count;
        while (total > StripCap)
        {
            string? keyOfLru = null;
            StripArt? lru = null;
            foreach (var kv in _strips)
                foreach (var art in kv.Value)
                    if (lru == null || art.LastUsed < lru.LastUsed) { lru = art; keyOfLru = kv.Key; }
            if (keyOfLru == null || lru == null) break;
            _strips[keyOfLru].Remove(lru);
            if (_strips[keyOfLru].Count == 0) _strips.Remove(keyOfLru);
            total--;
        }
    }
}
