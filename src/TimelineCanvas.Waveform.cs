/*
 * Draws audio clip waveforms from per-source arrays of [min, max] buckets that are fetched once
 * and cached by source id. DrawWaveform reads the cache. On a miss it calls EnsureWave and draws
 * nothing for that clip. EnsureWave uses the busy set so each source has at most one LoadWaveAsync
 * in flight. When the load finishes, it stores the result and queues a repaint, so the next
 * OnRender pass finds the buckets and draws them.
 */
using System.Windows;
using System.Windows.Media;

namespace V17Gui;

// Audio waveform: the backend returns ~50 [min,max] buckets per second for a source.
// We fetch once per source and draw only the visible 2.5px columns, mapping
// x -> bucket = (srcStart + (x - clipLeft) / pxps * speed) * 50.
public partial class TimelineCanvas
{
    /// <summary>
    /// Maps a source id to its bucket array, where each element is expected to hold a min and a
    /// max; the whole map is cleared once it holds more than 96 sources.
    /// </summary>
    private readonly Dictionary<string, float[][]> _waves = new();
    private readonly HashSet<string> _waveBusy = new();
    private void DrawWaveform(DrawingContext dc, ClipVm c, Rect rect)
    {
        if (string.IsNullOrEmpty(c.SourceId) || VM.Workspace is null) return;
        if (!_waves.TryGetValue(c.SourceId, out var buckets))
        {
            EnsureWave(c.SourceId);
            return;
        }
        if (buckets.Length == 0 || VM.PxPerSec <= 0) return;
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(190, 190, 225, 255)), 1.0);
        pen.Freeze();
        double px = TimeToX(c.StartSec);
        double cy = rect.Top + rect.Height / 2.0;
        double hh = Math.Max(2, rect.Height / 2.0 - 4);
        double speed = c.Dto.Speed > 0 ? c.Dto.Speed : 1.0;
        for (double x = Math.Max(rect.Left, HeaderW); x <= rect.Right; x += 2.5)
        {
            double o = (x - px) / VM.PxPerSec;
            // The bucket index is source seconds times 50; for example SrcStart 2 s, a pixel 1 s
            // into the clip and speed 2 give (2 + 1 * 2) * 50 = bucket 200.
            int idx = (int)Math.Floor((Ticks.Sec(c.SrcStart) + o * speed) * 50);
            if (idx < 0 || idx >= buckets.Length) continue;
            var minMax = buckets[idx];
            if (minMax is null || minMax.Length < 2) continue;
            // [min, max] pairs: max -> upper half, min -> lower half.
            double yTop = cy - Math.Clamp(minMax[1], 0f, 1f) * hh;
            // Min is clamped to [-1, 0], so subtracting it moves the point below the centre; with
            // min -0.5 and hh 20 the line ends 10 px below cy.
            double yBot = cy - Math.Clamp(minMax[0], -1f, 0f) * hh;
            // Silent buckets would give a zero-length line, so every drawn column is at least 1 px
            // tall.
            if (yBot - yTop < 1) yBot = yTop + 1;
            dc.DrawLine(pen, new Point(x, yTop), new Point(x, yBot));
        }
    }
    private void EnsureWave(string assetId)
    {
        if (Api is null) return;
        if (_waves.ContainsKey(assetId)) return;
        // The Add fails while a load for this id is already running, which keeps repeated repaints
        // from starting duplicate requests.
        if (!_waveBusy.Add(assetId)) return;
        _ = LoadWaveAsync(assetId);
    }
    private async Task LoadWaveAsync(string assetId)
    {
        try
        {
            var buckets = await Api!.GetWaveformAsync(assetId);
            if (buckets is not null && buckets.Length > 0)
            {
                _waves[assetId] = buckets;
                // Crossing 96 entries drops every cached waveform, including the one just stored,
                // so later draws fetch sources again on demand.
                if (_waves.Count > 96) _waves.Clear();
            }
        }
        catch { /* no waveform / offline: just skip */ }
        finally
        {
            _waveBusy.Remove(assetId);
            // This runs on success, on an empty result and on an exception, so the busy flag
            // always clears and the canvas redraws; a source with no stored buckets is requested
            // again the next time it is drawn.
            _ = Dispatcher.BeginInvoke(InvalidateVisual);
        }
    }
}
