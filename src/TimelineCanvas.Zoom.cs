using System.Windows;

namespace V17Gui;

// Time-zoom helpers for the timeline canvas (toolbar +/-, fit, reset and follow-playhead).
// All zoom changes bump the thumb epoch so stale strip results are dropped.
public partial class TimelineCanvas
{
    /// <summary>Zoom about the visible centre by a factor (toolbar + buttons).</summary>
    public void ZoomAtCenter(double factor)
    {
        double w = ActualWidth;
        if (w <= HeaderW) return;
        // The time at the middle of the track area stays put, and zoom is held to 0.5–2000 px/s.
        double centerX = HeaderW + (w - HeaderW) / 2.0;
        double t = XToTime(centerX);
        VM.PxPerSec = Math.Clamp(VM.PxPerSec * factor, 0.5, 2000);
        _hOffsetSec = Math.Max(0, t - (centerX - HeaderW) / Math.Max(VM.PxPerSec, 0.001));
        BumpThumbEpoch();
        InvalidateVisual();
    }
    /// <summary>Fit the whole timeline (durationSec) into the viewport.</summary>
    public void FitTimeline(double durationSec)
    {
        if (durationSec <= 0) return;
        double w = ActualWidth;
        if (w <= HeaderW) return;
        // Fills 85% of the track area: 1000 px for 200 s gives 4.25 px/s.
        VM.PxPerSec = Math.Clamp((w - HeaderW) * 0.85 / durationSec, 0.5, 2000);
        _hOffsetSec = 0;
        BumpThumbEpoch();
        InvalidateVisual();
    }
    /// <summary>Reset zoom to the default (100 px/s).</summary>
    public void ResetZoom()
    {
        VM.PxPerSec = 100;
        _hOffsetSec = 0;
        BumpThumbEpoch();
        InvalidateVisual();
    }
    /// <summary>Scroll so the playhead stays visible (follow playback / after loads).</summary>
    public void FollowPlayhead()
    {
        if (ActualWidth <= HeaderW) return;
        double viewDur = Math.Max((ActualWidth - HeaderW) / Math.Max(VM.PxPerSec, 0.001), 0.001);
        double px = TimeToX(VM.PlayheadSec);
        // Does nothing while the playhead is visible. Otherwise the playhead lands 70% across:
        // with 10 s in view and the playhead at 50 s, the offset becomes 43 s.
        if (px <= ActualWidth - 1 && px >= HeaderW) return;
        _hOffsetSec = Math.Max(0, VM.PlayheadSec - viewDur * 0.7);
        BumpThumbEpoch();
        InvalidateVisual();
    }
}
