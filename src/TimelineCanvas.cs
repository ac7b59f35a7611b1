/*
 * Renders and edits a multi-track timeline in WPF. OnRender paints the ruler, then the rows from
 * VM.Rows with their clips, filmstrips, waveforms, markers and badges, and last the drag ghost,
 * snap guide and playhead. Mouse handlers drive a single drag state machine (scrub, horizontal
 * pan, move, left trim and right trim). During a drag they edit the clip DTOs in place as a live
 * preview, with frame rounding, magnetic snapping and gap resolution. On release they either
 * commit one operation or restore the saved placement. Time maps to x through _hOffsetSec and
 * VM.PxPerSec, and rows map to y through RowY and _vOffsetPx. A dispatcher timer keeps asking for
 * missing thumbnail strips.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace V17Gui;

/// <summary>
/// Timeline canvas: ruler + N track rows + clips + playhead. Drawn with DrawingContext
/// for performance when there are lots of clips.
/// </summary>
public partial class TimelineCanvas : FrameworkElement
{
    /// <summary>
    /// Every access returns the shared AppVm.Inst, so playhead, zoom, selection and rows are read
    /// from and written to that single view model.
    /// </summary>
    public AppVm VM => AppVm.Inst;
    /// <summary>
    /// While this is null, thumbnail requests return early and no strip or waveform is fetched.
    /// </summary>
    public ApiClient? Api { get; set; }

    /// <summary>
    /// Width of the track-header column. Clip space starts here, so TimeToX(_hOffsetSec) is exactly
    /// HeaderW.
    /// </summary>
    private const double HeaderW = 150;
    private const double RulerH = 26;
    /// <summary>
    /// Added after every row by RowY, RowIndexAt, HitClip, TotalHeight and the first-row search in
    /// OnRender; these sums must stay in step or hit-testing drifts from what is drawn.
    /// </summary>
    private const double RowGap = 3;

    private readonly Pen _pBorder = MakePen("#343A46");
    private readonly Pen _pPlayhead = MakePen("#4FC3F7", 1.6);
    private readonly Pen _pSel = MakePen("#FFFFFF", 1.6);
    private readonly Pen _pDrop = MakePen("#66BB6A", 2);
    private readonly Pen _pBadDrop = MakePen("#EF5350", 2);
    private readonly Pen _pGhost = MakePen("#66BB6A", 1.2, dash: true);
    private readonly Pen _pSnap = MakePen("#FFD54F", 1.0);
    private readonly Pen _pDashMock = MakePen("#B39DDB", 1.0, dash: true);
    private readonly Brush _bBg = Brush("#1B1E24");
    private readonly Brush _bRuler = Brush("#22262E");
    private readonly Brush _bHeader = Brush("#20242C");
    private readonly Brush _bRowBg = Brush("#1F232B");
    private readonly Brush _bText = Brush("#DDE3EC");
    private readonly Brush _bDim = Brush("#8B93A1");
    private readonly Brush _bBadgeNote = Brush("#4FC3F7");
    private readonly Brush _bBadgeIssue = Brush("#FF7043");
    private readonly Brush _bMarkerText = Brush("#FFFFFF");
    private readonly Typeface _font = new("Microsoft YaHei UI");
    private readonly Typeface _fontSmall = new("Microsoft YaHei UI");

    /// <summary>
    /// Scrub moves the playhead, PanH scrolls time from the header column, and the other three edit
    /// _dragClip.
    /// </summary>
    private enum DragMode { None, Scrub, MoveClip, TrimL, TrimR, PanH }
    /// <summary>
    /// Vertical scroll in pixels, kept by OnWheel within 0..TotalHeight().
    /// </summary>
    private double _vOffsetPx;
    /// <summary>
    /// Timeline second shown at the left edge of clip space; every writer in this class keeps it at
    /// 0 or above.
    /// </summary>
    private double _hOffsetSec;
    private DragMode _drag = DragMode.None;
    private Point _dragStart;
    private ClipVm? _dragClip;
    /// <summary>
    /// Placement captured at mouse-down. Move and trim compute each preview from these plus the
    /// total pointer delta, not step by step, and RestoreDragPreview writes them back on cancel.
    /// </summary>
    private double _dragOrigStart, _dragOrigDur, _dragOrigSrcStart;
    private string? _dragOrigTrackId;
    private string? _dragTargetTrackId;
    /// <summary>
    /// Linked partner found at mouse-down; its own originals are kept in the fields that follow so
    /// it can be restored as well.
    /// </summary>
    private ClipVm? _dragLink;
    private double _dragLinkOrigStart, _dragLinkOrigDur, _dragLinkOrigSrcStart;
    private string? _dragLinkOrigTrackId;
    private string? _dropInvalidTrackId;
    /// <summary>
    /// Stays false for a clip press until the pointer moves 4 px; scrub and pan set it true at
    /// once. Only an activated clip drag is committed on release.
    /// </summary>
    private bool _dragActivated;
    private bool _dropInvalid;
    private double _panStartOffset;
    /// <summary>
    /// Set as a side effect of SnapMoveStart and SnapSec and read by OnRender, so the guide follows
    /// the last snap decision.
    /// </summary>
    private double _snapLineSec = -1;          // magnetic guide position (sec), -1 = hidden

    public TimelineCanvas()
    {
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        Focusable = true;
        Loaded += (_, _) => RepaintWhenWorkspaceLoaded();
        // The timer runs for the lifetime of the control and calls RequestVisibleThumbs every 220
        // ms, whether or not anything changed.
        _thumbTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        _thumbTimer.Tick += OnThumbTick;
        _thumbTimer.Start();
        MouseDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseUp += OnMouseUp;
        MouseWheel += OnWheel;
        // Leaving the control ends any drag through CancelDrag, which puts the dragged clips back
        // where they started.
        MouseLeave += (_, _) => CancelDrag();
        // Repaints are queued with BeginInvoke instead of running inside the event handler.
        VM.ViewChanged += () => Dispatcher.BeginInvoke(InvalidateVisual);
        VM.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "PlayheadSec" or "PxPerSec")
                Dispatcher.BeginInvoke(InvalidateVisual);
        };
    }

    /// <summary>
    /// Walks rows from RulerH, treating each row plus its trailing gap as one band shifted up by
    /// _vOffsetPx; with no scroll and rows 40 px high, y 26 to 69 is row 0 and 69 to 112 is row 1.
    /// Returns -1 above the first band or below the last.
    /// </summary>
    private int RowIndexAt(Point p)
    {
        var rows = Rows;
        double y = RulerH;
        for (int i = 0; i < rows.Count; i++)
        {
            double h = rows[i].Height + RowGap;
            if (p.Y >= y - _vOffsetPx && p.Y < y - _vOffsetPx + h) return i;
            y += h;
        }
        return -1;
    }
    /// <summary>
    /// Falls back from the clip's own timeline to the current timeline and then to 30 fps; a null
    /// clip, as used by scrubbing, skips the first step.
    /// </summary>
    private double FpsOf(ClipVm? c)
    {
        var w = VM.Workspace;
        if (w != null && c != null
            && w.Timelines.TryGetValue(c.TimelineId, out var tl) && tl.Fps > 0)
            return tl.Fps;
        if (w != null && VM.CurrentTimelineId != null
            && w.Timelines.TryGetValue(VM.CurrentTimelineId, out var cur) && cur.Fps > 0)
            return cur.Fps;
        return 30.0;
    }
    /// <summary>
    /// Returns 0 when the clip has no source or the source is not in the workspace; TrimR reads 0
    /// as no source-length limit.
    /// </summary>
    private double SourceDurSec(ClipVm c)
    {
        var w = VM.Workspace;
        if (w is null || c.Dto.SourceId == "" || !w.Media.TryGetValue(c.Dto.SourceId, out var a)) return 0;
        return Ticks.Sec(a.Duration);
    }
    /// <summary>
    /// Rounds to the nearest frame, with halves away from zero; 1.02 s at 30 fps is 30.6 frames,
    /// which rounds to 31 and gives 1.0333 s.
    /// </summary>
    private static double RoundFrame(double sec, double fps)
    {
        if (fps <= 0) fps = 30;
        return Math.Round(sec * fps, MidpointRounding.AwayFromZero) / fps;
    }
    private TimelineDto? TlOf(ClipVm c)
    {
        WorkspaceDto? w = VM.Workspace;
        if (w == null || !w.Timelines.TryGetValue(c.TimelineId, out var tl)) return null;
        return tl;
    }
    /// <summary>
    /// The main video track is the last video-kind track in the timeline's track list. Clips on it
    /// skip gap resolution and neighbour limits during move and trim.
    /// </summary>
    private bool IsMainVideoClip(ClipVm c)
    {
        var tl = TlOf(c);
        var main = tl?.Tracks.LastOrDefault(t => t.Kind == "video");
        return main is not null && main.Id == c.Dto.TrackId;
    }
    /// <summary>
    /// Same last-video-track rule, applied to a row of the current timeline; false without a
    /// workspace or a current timeline.
    /// </summary>
    private bool IsMainTrackRow(TrackRowVm row)
    {
        var w = VM.Workspace;
        string? tlId = VM.CurrentTimelineId;
        if (w == null || tlId == null) return false;
        w.Timelines.TryGetValue(tlId, out var tl);
        var main = tl?.Tracks.LastOrDefault(t => t.Kind == "video");
        return main is not null && main.Id == row.TrackId;
    }
    /// <summary>
    /// Composite rows never accept a drop, mock clips land on video rows, and any unlisted clip
    /// kind fits no row. MoveClip only asks this for rows other than the clip's own.
    /// </summary>
    private static bool CanDropOn(ClipVm c, TrackRowVm row)
    {
        if (row.Kind == "composite") return false;
        return c.Kind switch
        {
            "video" or "mock" => row.Kind == "video",
            "audio" => row.Kind == "audio",
            "marker" => row.Kind == "marker",
            "subtitle" => row.Kind == "subtitle",
            _ => false,
        };
    }
    /// <summary>
    /// Yields clips from every track of the timeline, not just the clip's own, so snapping also
    /// lines up with edges on other tracks. A linked partner that the drag mirrors is left out, as
    /// its edges only repeat the clip's last preview. Yields nothing when the timeline is not found.
    /// </summary>
    private IEnumerable<ClipDto> Siblings(ClipVm c)
    {
        var tl = TlOf(c); if (tl == null) yield break;
        // Same rule as SyncLinkedPreview: moves always mirror, trims only from video to audio.
        bool mirrored = _dragLink != null && (_drag == DragMode.MoveClip || c.Kind == "video" && _dragLink.Kind == "audio");
        foreach (var tr in tl.Tracks)
            foreach (var x in tr.Clips)
                if (x.Id != c.Id && !(mirrored && x.Id == _dragLink!.Id)) yield return x;
    }
    /// <summary>
    /// Tests both the start and end edge of the clip against every sibling edge, the playhead and
    /// 0, with a threshold of 8 screen pixels in seconds. At 100 px/s the threshold is 0.08 s; a 2
    /// s clip proposed at 3.95 s, next to a sibling starting at 6 s, has its end 0.05 s short, so
    /// it snaps to 4.0 s and the guide shows 6 s.
    /// </summary>
    private double SnapMoveStart(double sec, ClipVm self)
    {
        // Cleared first, so a drag step that finds no target hides the guide.
        _snapLineSec = -1;
        double fps = FpsOf(self);
        sec = Math.Max(0, RoundFrame(sec, fps));
        double threshold = 8 / Math.Max(VM.PxPerSec, 0.001);
        double dur = self.DurSec;
        var xs = new List<double>();
        xs.AddRange(Siblings(self).SelectMany(x => new[] { Ticks.Sec(x.TlStart), Ticks.Sec(x.TlStart + x.TlDur) }));
        xs.Add(VM.PlayheadSec);
        xs.Add(0);
        double bestDelta = double.MaxValue;
        double snapped = sec;
        foreach (double edge in new[] { sec, sec + dur })
            foreach (double target in xs)
            {
                double delta = target - edge;
                if (Math.Abs(delta) > threshold) continue;
                // Only a strictly closer target replaces the current best, so on a tie the first
                // edge and target checked win.
                if (Math.Abs(delta) >= Math.Abs(bestDelta)) continue;
                // A snap that would push the start below zero is skipped and the next-best target
                // can still apply.
                if (sec + delta < 0) continue;
                bestDelta = delta;
                snapped = sec + delta;
                _snapLineSec = target;
            }
        // Rounded again so the result stays on the frame grid even when the matched target is not
        // on it.
        return Math.Max(0, RoundFrame(snapped, fps));
    }
    /// <summary>
    /// Snaps one time point, a trim edge, using the same targets, threshold and tie rule as
    /// SnapMoveStart.
    /// </summary>
    private double SnapSec(double sec, ClipVm self, bool snapEnd = false)
    {
        _snapLineSec = -1;
        double fps = FpsOf(self);
        sec = Math.Max(0, RoundFrame(sec, fps));
        double threshold = 8 / Math.Max(VM.PxPerSec, 0.001);
        var xs = new List<double>();
        xs.AddRange(Siblings(self).SelectMany(x => new[] { Ticks.Sec(x.TlStart), Ticks.Sec(x.TlStart + x.TlDur) }));
        xs.Add(VM.PlayheadSec);
        xs.Add(0);
        double bestDelta = double.MaxValue;
        double snapped = sec;
        foreach (double target in xs)
        {
            double delta = target - sec;
            if (Math.Abs(delta) > threshold) continue;
            if (Math.Abs(delta) >= Math.Abs(bestDelta)) continue;
            if (sec + delta < 0) continue;
            bestDelta = delta;
            snapped = sec + delta;
            _snapLineSec = target;
        }
        return Math.Max(0, RoundFrame(snapped, fps));
    }
    /// <summary>
    /// Uses the clip's current track from the timeline DTO; when that track cannot be found the
    /// proposal is only floored at zero.
    /// </summary>
    private double ResolveMoveStart(ClipVm c, double proposed, bool preferRight = false)
    {
        var tl = TlOf(c);
        var t = tl?.Tracks.FirstOrDefault(t => t.Id == c.Dto.TrackId);
        if (t == null) return Math.Max(0, proposed);
        return ResolveMoveStartOn(c, t.Clips.Select(x => (x.Id, x.TlStart, x.TlDur)).ToList(), proposed, preferRight);
    }
    /// <summary>
    /// Uses the clips shown in the given row, so a move onto another track avoids that track's
    /// clips.
    /// </summary>
    private double ResolveMoveStartOn(ClipVm c, TrackRowVm row, double proposed, bool preferRight = false)
    {
        var vis = row.Clips.Select(x => (x.Dto.Id, x.Dto.TlStart, x.Dto.TlDur)).ToList();
        return ResolveMoveStartOn(c, vis, proposed, preferRight);
    }
    /// <summary>
    /// Builds the free gaps between the other clips, sorted by start, and places the clip in a gap
    /// wide enough for it. In each gap the candidate is the proposal clamped to [gap start, gap end
    /// - duration]. Candidates on the drag-direction side of the proposal win, nearest first; a
    /// candidate on the other side is kept only until any same-side candidate appears.
    /// </summary>
    private double ResolveMoveStartOn(ClipVm c, List<(string id, long start, long dur)> clips, double proposed, bool preferRight = false)
    {
        double dur = c.DurSec;
        var occs = clips.Where(x => x.id != c.Id)
            .Select(x => (s: Ticks.Sec(x.start), e: Ticks.Sec(x.start + x.dur)))
            .OrderBy(x => x.s).ToList();
        var free = new List<(double a, double b)>();
        double cursor = 0;
        foreach (var (s, e) in occs)
        {
            if (s > cursor) free.Add((cursor, s));
            // Taking the max lets overlapping or nested clips merge into one occupied span instead
            // of producing negative gaps.
            cursor = Math.Max(cursor, e);
        }
        // The last gap is open-ended, so a clip of any finite length always has somewhere to go
        // after the final clip.
        free.Add((cursor, double.MaxValue));
        double best = double.MaxValue;
        bool found = false;
        bool inDir = false;
        foreach (var (a, b) in free)
        {
            if (b - a < dur) continue;
            // In the open gap the upper bound is max(proposed, gap start), so a proposal already
            // past the last clip stays where it is. For example, with clips at 0 to 5 and 8 to 12,
            // a 2 s clip proposed at 6.5 s while moving right gets 6 from the tight gap first,
            // then is replaced by 12, past the next clip.
            double hiBound = b == double.MaxValue ? Math.Max(proposed, a) : b - dur;
            double cand = Math.Clamp(proposed, a, hiBound);
            bool sameDir = !preferRight ? (cand <= proposed) : (cand >= proposed);
            double d = Math.Abs(cand - proposed);
            if (sameDir)
            {
                if (!found || !inDir || d < Math.Abs(best - proposed))
                {
                    best = cand; found = true; inDir = true;
                }
            }
            else if (!found)
            {
                best = cand; found = true;
            }
        }
        if (!found) return Math.Max(0, proposed);
        return Math.Max(0, best);
    }
    /// <summary>
    /// Returns the latest end among same-track clips that start before this clip's current start,
    /// or 0 when there are none or the track is missing; TrimL uses it as a lower bound.
    /// </summary>
    private double LeftNeighborEnd(ClipVm c)
    {
        var tl = TlOf(c);
        var t = tl?.Tracks.FirstOrDefault(t => t.Id == c.Dto.TrackId);
        if (t == null) return 0;
        double end = 0;
        foreach (var x in t.Clips)
        {
            if (x.Id == c.Id) continue;
            double s = Ticks.Sec(x.TlStart);
            if (s >= c.StartSec) continue;
            end = Math.Max(end, s + Ticks.Sec(x.TlDur));
        }
        return end;
    }
    /// <summary>
    /// Returns the earliest start among same-track clips whose end lies past this clip's end, with
    /// a 0.5 ms tolerance, or MaxValue when there are none; TrimR uses it as a cap on duration.
    /// </summary>
    private double RightNeighborStart(ClipVm c)
    {
        var tl = TlOf(c);
        var t = tl?.Tracks.FirstOrDefault(t => t.Id == c.Dto.TrackId);
        if (t == null) return double.MaxValue;
        double start = double.MaxValue;
        foreach (var x in t.Clips)
        {
            if (x.Id == c.Id) continue;
            double s = Ticks.Sec(x.TlStart);
            if (Ticks.Sec(x.TlStart + x.TlDur) <= c.StartSec + c.DurSec - 0.0005) continue;
            start = Math.Min(start, s);
        }
        return start;
    }
    /// <summary>
    /// Called on Loaded, so a workspace that was already set before the control appeared is painted
    /// straight away.
    /// </summary>
    private void RepaintWhenWorkspaceLoaded()
    {
        if (VM.Workspace != null)
        {
            InvalidateVisual();
        }
    }

    // ---------- Linked clip preview mirror ----------
    private ClipVm? LinkedPartner(ClipVm c)
    {
        // The partner is the clip whose Id equals this clip's LinkId, searched only in rows
        // currently in Rows that belong to the same timeline; otherwise null.
        string lid = c.Dto.LinkId;
        if (string.IsNullOrEmpty(lid)) return null;
        foreach (var row in Rows)
        {
            if (row.TimelineId != c.TimelineId) continue;
            foreach (var other in row.Clips)
            {
                if (other.Id == lid && other.Id != c.Id) return other;
            }
        }
        return null;
    }

    /// <summary>
    /// Moves copy only the start time to the partner, so both clips start together. Trims also copy
    /// duration, source start and speed, but only when a video clip drags an audio partner. The
    /// partner's track is never changed here.
    /// </summary>
    private void SyncLinkedPreview(bool trim)
    {
        if (_dragLink == null || _dragClip == null) return;
        if (trim)
        {
            if (_dragClip.Kind != "video" || _dragLink.Kind != "audio") return;
        }
        _dragLink.Dto.TlStart = _dragClip.Dto.TlStart;
        if (trim)
        {
            _dragLink.Dto.TlDur = _dragClip.Dto.TlDur;
            _dragLink.Dto.SrcStart = _dragClip.Dto.SrcStart;
            _dragLink.Dto.Speed = _dragClip.Dto.Speed;
        }
    }

    /// <summary>
    /// Converts the saved seconds back to ticks. Markers keep their SrcStart, matching the commit,
    /// which sends SrcStart only for non-markers.
    /// </summary>
    private void RestoreDragPreview()
    {
        if (_dragClip == null) return;
        _dragClip.Dto.TlStart = Ticks.FromSec(_dragOrigStart);
        _dragClip.Dto.TlDur = Ticks.FromSec(_dragOrigDur);
        if (!_dragClip.IsMarker) _dragClip.Dto.SrcStart = Ticks.FromSec(_dragOrigSrcStart);
        _dragClip.Dto.TrackId = _dragOrigTrackId ?? _dragClip.Dto.TrackId;
        if (_dragLink != null)
        {
            _dragLink.Dto.TlStart = Ticks.FromSec(_dragLinkOrigStart);
            _dragLink.Dto.TlDur = Ticks.FromSec(_dragLinkOrigDur);
            _dragLink.Dto.SrcStart = Ticks.FromSec(_dragLinkOrigSrcStart);
            _dragLink.Dto.TrackId = _dragLinkOrigTrackId ?? _dragLink.Dto.TrackId;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Clears drag state only and leaves the DTOs as they are, so it must run after
    /// RestoreDragPreview. Running it first would null _dragClip and the restore would do nothing.
    /// </summary>
    private void ReleaseDrag()
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
        _drag = DragMode.None;
        _dragClip = null;
        _dragLink = null;
        _dragLinkOrigTrackId = null;
        _dragOrigTrackId = null;
        _dragTargetTrackId = null;
        _dropInvalidTrackId = null;
        _dragActivated = false;
        _dropInvalid = false;
        _snapLineSec = -1;
    }

    /// <summary>
    /// Snapshot taken at mouse-down, before any preview edit, and handed to CommitCanvasAsync on
    /// release; null when there is no main window.
    /// </summary>
    private List<ClipSpecDto>? _beforeCanvas;

    /// <summary>Cancel an in-progress drag and restore the dragged clip's original placement.</summary>
    public void CancelDrag()
    {
        RestoreDragPreview();
        _beforeCanvas = null;
        ReleaseDrag();
    }

    // ---------- Aspect helpers ----------
    // Each clip's tile width is derived from its source aspect (width = height * ar),
    // then the time step is snapped to a fixed ladder so the spacing stays stable.
    private static double AssetAspect(MediaAssetDto a)
    {
        // A missing or zero height falls back to 16:9.
        if (a.Height <= 0) return 16.0 / 9.0;
        return (double)a.Width / a.Height;
    }
    // Time-step snap onto the ladder (1/60 s) * 1.25^k: pick the lower rung only when it
    // is closer to the raw step, otherwise the next larger (coarser) one.
    private static double SnapThumbStep(double rawSec)
    {
        // Non-positive and NaN steps return the base rung of 1/60 s. For a 0.05 s raw step: 0.05 ÷
        // (1/60) = 3 gives k = 5, so hi ≈ 0.0509 and lo ≈ 0.0407. The raw step is closer to hi, so
        // 0.0509 s is returned.
        if (!(rawSec > 0) || double.IsNaN(rawSec)) return 1.0 / 60.0;
        double s = Math.Max(rawSec, 1.0 / 60.0);
        int k = (int)Math.Ceiling(Math.Log(s / (1.0 / 60.0), 1.25));
        if (k < 0) k = 0;
        double hi = (1.0 / 60.0) * Math.Pow(1.25, k);
        double lo = k > 0 ? (1.0 / 60.0) * Math.Pow(1.25, k - 1) : (1.0 / 60.0);
        if (lo >= 1.0 / 60.0 && (s - lo) < (hi - s)) return lo;
        return hi;
    }

    private static class BitmapFactory
    {
        public static BitmapImage FromBytes(byte[] bytes)
        {
            var img = new BitmapImage();
            using var ms = new System.IO.MemoryStream(bytes);
            img.BeginInit();
            // OnLoad makes EndInit read the whole stream, so the using can dispose the
            // MemoryStream when the method returns without breaking the image.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            return img;
        }
    }

    // ----------------- coordinate helpers -----------------
    private List<TrackRowVm> Rows => VM.Rows.ToList();
    /// <summary>
    /// Top of row idx in unscrolled content coordinates; callers subtract _vOffsetPx to get the
    /// screen y.
    /// </summary>
    private double RowY(int idx)
    {
        double y = RulerH;
        for (int i = 0; i < idx; i++) y += Rows[i].Height + RowGap;
        return y;
    }
    /// <summary>
    /// Inverse of XToTime. At offset 10 s and 100 px/s, second 12 lands at 150 + 200 = 350 px;
    /// XToTime floors the scale at 0.001 so it never divides by zero.
    /// </summary>
    private double TimeToX(double sec) => HeaderW + (sec - _hOffsetSec) * VM.PxPerSec;
    private double XToTime(double x) => _hOffsetSec + (x - HeaderW) / Math.Max(VM.PxPerSec, 0.001);

    // Zoom and pan bump the thumb epoch, so strip results requested before are dropped.
    private void BumpThumbEpoch() { _thumbEpoch++; }

    // ----------------- render -----------------
    protected override void OnRender(DrawingContext dc)
    {
        var w = VM.Workspace;
        double wpx = ActualWidth, hpx = ActualHeight;
        dc.DrawRectangle(_bBg, null, new Rect(0, 0, wpx, hpx));
        // With no workspace or no rows only a hint text is drawn and the rest of the pass is
        // skipped.
        if (w is null || Rows.Count == 0)
        {
            DrawText(dc, "导入素材后在此查看时间线（左上「导入目录」）", 20, 30, _bDim, 14);
            return;
        }
        var rows = Rows;
        double viewDur = Math.Max(VM.ViewDurationSec(), 60);

        // ====== Ruler ======
        dc.DrawRectangle(_bRuler, null, new Rect(0, 0, wpx, RulerH));
        DrawRuler(dc, wpx, viewDur);

        // ====== Track rows ======
        int firstRow = 0;
        // Finds the first row whose band bottom lies below the scroll offset, so rows scrolled
        // fully out of view above are not drawn.
        double yBase = RulerH;
        for (int i = 0; i < rows.Count; i++)
        {
            double h = rows[i].Height + RowGap;
            if (yBase + h > _vOffsetPx) { firstRow = i; break; }
            yBase += h;
        }
        double y = RowY(firstRow) - _vOffsetPx;
        int visCount = 0;
        // Draws at most 40 rows per pass and stops once a row's top is below the control; rows
        // still hidden under the ruler are skipped.
        for (int r = firstRow; r < rows.Count && visCount < 40; r++, visCount++)
        {
            var row = rows[r];
            double ry = y + (RowY(r) - RowY(firstRow));
            if (ry > hpx) break;
            if (ry + row.Height < RulerH) continue;
            // row background
            dc.DrawRectangle(_bRowBg, _pBorder, new Rect(HeaderW, ry, wpx - HeaderW, row.Height));
            // header
            dc.DrawRectangle(_bHeader, _pBorder, new Rect(0, ry, HeaderW, row.Height));
            // invalid drop (red) and valid drop (green) highlight
            if (_drag == DragMode.MoveClip && _dropInvalidTrackId == row.TrackId)
                dc.DrawRoundedRectangle(null, _pBadDrop, new Rect(HeaderW, ry + 1, wpx - HeaderW - 1, row.Height - 2), 3, 3);
            // The green outline appears only when the pointer row differs from the clip's original
            // track.
            if (_drag == DragMode.MoveClip && _dragTargetTrackId != null
                && _dragTargetTrackId == row.TrackId && _dragTargetTrackId != _dragOrigTrackId)
                dc.DrawRoundedRectangle(null, _pDrop, new Rect(HeaderW, ry + 1, wpx - HeaderW - 1, row.Height - 2), 3, 3);
            DrawText(dc, Truncate(row.Label, 12), 8, ry + 4, _bText, 11);
            // Composite rows show how many marker overlays they carry instead of their kind.
            string sub = row.Kind == "composite" ? $"组视图 · {row.MarkerOverlays.Count}标记" : row.Kind;
            DrawText(dc, sub, 8, ry + row.Height - 16, _bDim, 10);

            // ---- clips ----
            var tops = new List<(ClipVm c, Rect r)>();
            foreach (var c in row.Clips)
            {
                // Each clip's rectangle is cut to the visible span between HeaderW and the right
                // edge and inset 2 px vertically; tops keeps it for badges and selection.
                double leftEdge = TimeToX(c.StartSec);
                double rightEdge = TimeToX(c.StartSec + c.DurSec);
                if (rightEdge < HeaderW) continue;
                if (leftEdge > wpx) continue;
                double cx = Math.Max(leftEdge, HeaderW);
                double cr = Math.Min(rightEdge, wpx);
                var rect = new Rect(cx, ry + 2, cr - cx, row.Height - 4);
                tops.Add((c, rect));

                Brush fill; SolidColorBrush? ownColor;
                // Kinds other than audio, subtitle and mock, markers included, take the video fill
                // here.
                switch (c.Kind)
                {
                    case "audio": fill = ClipColors.Audio(); break;
                    case "subtitle": fill = ClipColors.Subtitle(); break;
                    case "mock": fill = ClipColors.Mock(); break;
                    default: fill = ClipColors.Video(); break;
                }
                // video clip tinted by its own colour when one is set
                ownColor = ClipColors.Parse(c.Dto.Color);
                // Only video clips use their own colour, and only when ClipColors.Parse returns
                // one.
                if (ownColor != null && c.Kind == "video") fill = ownColor;
                dc.DrawRoundedRectangle(fill, _pBorder, rect, 3, 3);
                if (c.Kind == "mock")
                    dc.DrawRoundedRectangle(null, _pDashMock, rect, 3, 3);

                // Filmstrips need a video clip on a video or composite row; waveforms need an
                // audio clip wider than 2 px; subtitle text needs more than 30 px and keeps about
                // one character per 8 px.
                if ((row.Kind == "video" || row.Kind == "composite") && c.Kind == "video")
                {
                    DrawFilmstrip(dc, c, rect);
                }
                if (c.Kind == "audio" && rect.Width > 2)
                {
                    DrawWaveform(dc, c, rect);
                }
                if (c.Kind == "subtitle" && rect.Width > 30)
                {
                    DrawText(dc, Truncate(c.Label, (int)(rect.Width / 8)), cx + 4, ry + 5, _bDim, 11);
                }
            }
            // markers (scrims) even on composite track — they spill on top
            if (row.Kind == "composite")
            {
                // Overlays are drawn at 45% opacity over the composite row's clips, at least 3 px
                // wide, and added to tops so badges and selection also apply to them.
                foreach (var m in row.MarkerOverlays)
                {
                    double leftEdge = TimeToX(m.StartSec);
                    double rightEdge = TimeToX(m.StartSec + m.DurSec);
                    if (rightEdge < HeaderW || leftEdge > wpx) continue;
                    double cx = Math.Max(leftEdge, HeaderW), cr = Math.Min(rightEdge, wpx);
                    var rect = new Rect(cx, ry + 2, Math.Max(cr - cx, 3), row.Height - 4);
                    var col = ClipColors.Parse(m.Dto.Color) ?? ClipColors.Marker();
                    var fill = new SolidColorBrush(col.Color) { Opacity = 0.45 };
                    fill.Freeze();
                    dc.DrawRoundedRectangle(fill, null, rect, 3, 3);
                    if (rect.Width > 26) DrawText(dc, m.Label, cx + 4, ry + 5, _bMarkerText, 11);
                    tops.Add((m, rect));
                }
            }
            else if (row.Kind == "marker")
            {
                // On marker rows each clip is also drawn as a solid marker bar, inset 3 px, with
                // its right edge left unclipped.
                foreach (var c in row.Clips)
                {
                    double leftEdge = TimeToX(c.StartSec);
                    double rightEdge = TimeToX(c.StartSec + c.DurSec);
                    if (rightEdge < HeaderW || leftEdge > wpx) continue;
                    double cx = Math.Max(leftEdge, HeaderW), cr = rightEdge;
                    var rect = new Rect(cx, ry + 3, Math.Max(cr - cx, 3), row.Height - 6);
                    var fill = ClipColors.Parse(c.Dto.Color) ?? ClipColors.Marker();
                    dc.DrawRoundedRectangle(fill, null, rect, 3, 3);
                    if (rect.Width > 26) DrawText(dc, c.Label, cx + 4, ry + 7, _bMarkerText, 11);
                    tops.Add((c, rect));
                }
            }
            // note / issue badges
            foreach (var (c, r2) in tops)
            {
                // Badges are laid out right to left from 12 px inside the clip's right edge,
                // issues first and notes 17 px further left; each is dropped once its centre would
                // fall in the header column.
                double bxX = r2.Right - 12;
                if (c.IssueCount > 0 && bxX > HeaderW)
                {
                    dc.DrawEllipse(_bBadgeIssue, null, new Point(bxX, r2.Top + 8), 7, 7);
                    DrawText(dc, c.IssueCount.ToString(), bxX - 3, r2.Top + 2, _bMarkerText, 9);
                    bxX -= 17;
                }
                if (c.NoteCount > 0 && bxX > HeaderW)
                {
                    dc.DrawEllipse(_bBadgeNote, null, new Point(bxX, r2.Top + 8), 7, 7);
                    DrawText(dc, c.NoteCount.ToString(), bxX - 3, r2.Top + 2, _bMarkerText, 9);
                }
                // selection outline
                if (VM.SelectedClip?.Id == c.Id)
                    dc.DrawRectangle(null, _pSel, r2);
            }
        }

        // move-drag ghost: outline where the clip would land on the hovered target row
        if (_drag == DragMode.MoveClip && _dragActivated && !_dropInvalid
            && _dragClip != null && _dragTargetTrackId != null
            && _dragTargetTrackId != _dragOrigTrackId)
        {
            // The dragged clip's TrackId is not changed during the drag, so it still draws on its
            // original row; this outline shows where it would land on the target row.
            int gi = rows.FindIndex(r => r.TrackId == _dragTargetTrackId);
            if (gi >= 0)
            {
                double rowTop = RowY(gi) - _vOffsetPx;
                double gl = Math.Max(HeaderW, TimeToX(_dragClip.StartSec));
                double gw = Math.Max(3, TimeToX(_dragClip.StartSec + _dragClip.DurSec) - gl);
                dc.DrawRoundedRectangle(null, _pGhost, new Rect(gl, rowTop + 2, gw, rows[gi].Height - 4), 3, 3);
            }
        }

        // magnetic snap guide (yellow vertical line) during move/trim
        if (_snapLineSec >= 0)
        {
            // The guide runs from just below the ruler to the bottom, only while its x lies in
            // clip space.
            double sx = TimeToX(_snapLineSec);
            if (sx >= HeaderW && sx <= wpx)
                dc.DrawLine(_pSnap, new Point(sx, 28), new Point(sx, hpx));
        }

        // playhead
        double phx = TimeToX(VM.PlayheadSec);
        if (phx >= HeaderW && phx <= wpx)
        {
            // The playhead line starts inside the ruler at y 22, topped with a 4 px dot.
            dc.DrawLine(_pPlayhead, new Point(phx, 22), new Point(phx, hpx));
            dc.DrawEllipse(_pPlayhead.Brush, null, new Point(phx, 22), 4, 4);
        }

        // header/ruler seams last, so scrolled clips never cover the track headers.
        dc.DrawLine(_pBorder, new Point(HeaderW, 0), new Point(HeaderW, hpx));
        // Drawn last so scrolled clips never cover the header and ruler borders.
        dc.DrawLine(_pBorder, new Point(0, RulerH), new Point(wpx, RulerH));
    }

    /// <summary>
    /// Uses the first step whose spacing reaches 60 px, or one hour if none does. At 100 px/s, 0.5
    /// s gives only 50 px and 1 s gives 100 px, so ticks are 1 s apart. Labels have two decimals
    /// below 1 s, whole seconds below 60 s, m:ss below one hour, and hours above that.
    /// </summary>
    private void DrawRuler(DrawingContext dc, double w, double viewDur)
    {
        // step based on px/s
        double pps = VM.PxPerSec;
        double[] steps = { 0.1, 0.25, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1800, 3600 };
        double step = steps.FirstOrDefault(s => s * pps >= 60, steps[^1]);
        // Starting at the step multiple at or before the left edge puts the first tick on a round
        // value; ticks left of HeaderW are skipped.
        double x0 = Math.Floor(_hOffsetSec / step) * step;
        for (double t = x0; t <= _hOffsetSec + w / pps + step; t += step)
        {
            double x = TimeToX(t);
            if (x < HeaderW) continue;
            dc.DrawLine(_pBorder, new Point(x, RulerH - 20), new Point(x, RulerH));
            string lbl = step >= 3600 ? $"{(int)(t / 3600)}h"
                : step >= 60 ? $"{(int)(t / 60)}:{(int)(t % 60):00}"
                : step < 1 ? $"{t:0.00}s" : $"{(int)t}s";
            DrawText(dc, lbl, x + 3, 4, _bDim, 10);
        }
    }

    /// <summary>
    /// Tile width starts as row height times source aspect, clamped to 24 to 200 px, is turned into
    /// seconds, snapped to the ladder, and turned back into pixels. At 100 px/s a 36 px row of 16:9
    /// video wants 64 px, or 0.64 s; that snaps to about 0.592 s, so tiles are 59.2 px wide. On a
    /// cache miss the strip is requested and nothing is drawn for this clip in this pass.
    /// </summary>
    private void DrawFilmstrip(DrawingContext dc, ClipVm c, Rect rect)
    {
        var w = VM.Workspace;
        if (w is null || !w.Media.TryGetValue(c.SourceId, out var asset)) return;
        double pxps = Math.Max(VM.PxPerSec, 0.001);
        double clipLeft = TimeToX(c.StartSec);
        // Tile width follows the source aspect (row height * ar, clamped to 24..200px);
        // the time step is then snapped to the ladder and the on-screen width derived from it.
        double thumbW = Math.Clamp(rect.Height * AssetAspect(asset), 24, 200);
        double stepSec = SnapThumbStep(thumbW / Math.Max(VM.PxPerSec, 0.001));
        thumbW = Math.Max(4, stepSec * pxps);

        // rect.Left is already clamped to HeaderW, so the first index skips tiles scrolled off the
        // left; visible is capped at StripCap like the strip requests.
        int firstIndex = (int)Math.Floor(Math.Max(0, (rect.Left - clipLeft) / pxps) / stepSec);
        int visible = Math.Min(StripCap, (int)Math.Ceiling(rect.Width / thumbW) + 1);
        double speed = c.Dto.Speed > 0 ? c.Dto.Speed : 1.0;
        var strip = FindStrip(c, asset, firstIndex, visible, stepSec, speed);
        if (strip is null)
        {
            EnsureStrip(c, asset, firstIndex, visible, stepSec, speed);
            return;
        }

        dc.PushClip(new RectangleGeometry(rect));
        // Tiles are indexed relative to the strip's StartIndex; frames the cached strip does not
        // cover are skipped.
        for (int frame = firstIndex; frame < firstIndex + visible; frame++)
        {
            int ti = frame - strip.StartIndex;
            if (ti < 0 || ti >= strip.Tiles.Length) continue;
            var bmp = strip.Tiles[ti];
            if (bmp is null) continue;
            // Drawing stops once a tile's midpoint passes the clip's duration, so the last partly
            // covered tile is shown only when at least half of it is in the clip.
            if ((frame + 0.5) * stepSec > c.DurSec) break;
            double x = TimeToX(c.StartSec) + frame * thumbW;
            if (x + thumbW < rect.Left) continue;
            var r = new Rect(x, rect.Y, thumbW, rect.Height);
            dc.DrawImage(bmp, r);
        }
        dc.Pop();
    }

    private void DrawText(DrawingContext dc, string s, double x, double y, Brush b, double size)
    {
        var ft = new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            _font, size, b, 1.25);
        dc.DrawText(ft, new Point(x, y));
    }
    /// <summary>
    /// Long text keeps n - 1 characters plus an ellipsis, so the result is n characters long.
    /// </summary>
    private static string Truncate(string s, int n) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s[..(n - 1)] + "…" : s);

    private static Pen MakePen(string hex, double w = 1, bool dash = false)
    {
        var p = new Pen(Brush(hex), w);
        if (dash) p.DashStyle = DashStyles.Dash;
        return p;
    }
    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Frozen brushes cannot change and can be shared by all the pens and drawings built from
        // them.
        b.Freeze();
        return b;
    }

    // ---------- thumbnail demand pump (scroll/zoom/resize) ----------
    // A timer periodically asks for the strips the visible rows are still missing,
    // so thumbnails keep loading after scrolling or zooming.
    private readonly System.Windows.Threading.DispatcherTimer _thumbTimer;
    /// <summary>
    /// Compared with each strip job's Epoch on the UI thread; results from an older epoch are
    /// discarded.
    /// </summary>
    private int _thumbEpoch;   // bump whenever zoom/pan changes thumb ladder

    /// <summary>
    /// Checks the first 40 rows of kind video or composite and every video clip on them, whatever
    /// its horizontal position. Each needs a strip covering the visible time span plus two tiles,
    /// capped at StripCap.
    /// </summary>
    private void RequestVisibleThumbs()
    {
        if (Api is null || VM.Workspace is null) return;
        double wpx = ActualWidth;
        if (wpx <= HeaderW) return;
        double xStart = XToTime(HeaderW);
        double xEnd = XToTime(wpx);
        var rows = Rows;
        int visCount = Math.Min(rows.Count, 40);
        for (int r = 0; r < visCount; r++)
        {
            var row = rows[r];
            if (row.Kind != "video" && row.Kind != "composite") continue;
            foreach (var c in row.Clips)
            {
                if (c.Kind != "video") continue;
                if (!VM.Workspace.Media.TryGetValue(c.SourceId, out var asset)) continue;
                // Uses row height minus 4, the same height OnRender gives the clip rectangle, so
                // stepSec and the strip set key agree with DrawFilmstrip.
                double stepSec = SnapThumbStep(Math.Clamp(Math.Max(1, row.Height - 4) * AssetAspect(asset), 24, 200) / Math.Max(VM.PxPerSec, 0.001));
                if (stepSec <= 0) continue;
                // For a clip that starts after the left edge the floor is negative and the index
                // is lifted to 0, so the strip starts at the clip's first frame.
                int firstIndex = Math.Max(0, (int)Math.Floor((xStart - c.StartSec) / stepSec));
                int count = Math.Min(StripCap, (int)Math.Ceiling((xEnd - xStart) / stepSec) + 2);
                if (count <= 0) continue;
                double speed = c.Dto.Speed > 0 ? c.Dto.Speed : 1.0;
                if (FindStrip(c, asset, firstIndex, count, stepSec, speed) is null)
                    EnsureStrip(c, asset, firstIndex, count, stepSec, speed);
            }
        }
    }

    private void OnThumbTick(object? s, EventArgs e) => RequestVisibleThumbs();

    // ------------------------- interaction -------------------------
    private (ClipVm? clip, Rect? rect) HitClip(Point p)
    {
        // Unlike RowIndexAt, the gap below a row does not count as part of it. Overlays are tested
        // before clips, so on a composite row an overlay wins over the clip beneath it. The
        // returned rect is always null.
        var rows = Rows;
        double y = RulerH;
        for (int i = 0; i < rows.Count; i++)
        {
            double top = y - _vOffsetPx, h = rows[i].Height;
            y += h + RowGap;
            if (p.Y < top || p.Y > top + h) continue;
            if (p.X < HeaderW) continue;
            double t = XToTime(p.X);
            foreach (var c in rows[i].MarkerOverlays)
                if (t >= c.StartSec && t <= c.StartSec + c.DurSec) return (c, null);
            foreach (var c in rows[i].Clips)
                if (t >= c.StartSec && t <= c.StartSec + c.DurSec) return (c, null);
        }
        return (null, null);
    }
    /// <summary>
    /// Priority order: a press on the ruler scrubs; a press in the header column pans; a press
    /// within 4 px of the playhead grabs it; a press on a clip starts a pending trim or move; any
    /// other spot scrubs and clears the selection.
    /// </summary>
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        Keyboard.Focus(this);
        var p = e.GetPosition(this);
        _dragStart = p;

        if (p.Y < RulerH && p.X > HeaderW)
        {
            _drag = DragMode.Scrub; _dragActivated = true; CaptureMouse();
            VM.PlayheadSec = Math.Max(0, RoundFrame(XToTime(p.X), FpsOf(null)));
            return;
        }
        if (p.X < HeaderW) { _drag = DragMode.PanH; _dragActivated = true; _panStartOffset = _hOffsetSec; CaptureMouse(); return; }

        // playhead direct grab
        if (Math.Abs(p.X - TimeToX(VM.PlayheadSec)) <= 4)
        {
            _drag = DragMode.Scrub; _dragActivated = true; CaptureMouse();
            VM.PlayheadSec = Math.Max(0, RoundFrame(XToTime(p.X), FpsOf(null)));
            return;
        }

        var (clip, _) = HitClip(p);
        if (clip != null)
        {
            VM.SelectedClip = clip;
            double leftX = TimeToX(clip.StartSec), rightX = TimeToX(clip.StartSec + clip.DurSec);
            // The left edge is tested first, so on a clip narrower than 12 px a press near both
            // edges trims from the left.
            if (Math.Abs(p.X - leftX) < 6) _drag = DragMode.TrimL;
            else if (Math.Abs(p.X - rightX) < 6) _drag = DragMode.TrimR;
            else _drag = DragMode.MoveClip;
            _dragClip = clip;
            _dragOrigStart = clip.StartSec;
            _dragOrigDur = clip.DurSec;
            _dragOrigSrcStart = Ticks.Sec(clip.SrcStart);
            _dragOrigTrackId = clip.Dto.TrackId;
            _dragTargetTrackId = clip.Dto.TrackId;
            _dragActivated = false;
            _dropInvalid = false;
            _dropInvalidTrackId = null;
            _snapLineSec = -1;
            // Taken before any preview edit, so it holds the state the commit will compare against
            // or undo to.
            _beforeCanvas = MainWindow.Inst?.SnapshotForCanvas(clip.TimelineId);
            _dragLink = LinkedPartner(clip);
            if (_dragLink is not null)
            {
                _dragLinkOrigStart = _dragLink.StartSec;
                _dragLinkOrigDur = _dragLink.DurSec;
                _dragLinkOrigSrcStart = Ticks.Sec(_dragLink.SrcStart);
                _dragLinkOrigTrackId = _dragLink.Dto.TrackId;
            }

            CaptureMouse();
            // Only the clip branch marks the event handled.
            e.Handled = true;
        }
        else
        {
            // empty space on the timeline: move playhead and clear selection;
            // dragging from here keeps scrubbing.
            VM.PlayheadSec = Math.Max(0, RoundFrame(XToTime(p.X), FpsOf(null)));
            VM.SelectedClip = null;
            _drag = DragMode.Scrub;
            _dragActivated = true;
            CaptureMouse();
        }
    }
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // With no drag in progress, only the cursor changes: a resize cursor within 6 px of a clip
        // edge, matching the trim zones in OnMouseDown, and a hand elsewhere on the clip.
        if (_drag == DragMode.None)
        {
            var (clip, _) = HitClip(p);
            if (clip != null && p.X > HeaderW && p.Y > RulerH)
            {
                double leftX = TimeToX(clip.StartSec), rightX = TimeToX(clip.StartSec + clip.DurSec);
                Cursor = Math.Abs(p.X - leftX) < 6 || Math.Abs(p.X - rightX) < 6 ? Cursors.SizeWE : Cursors.Hand;
            }
            else Cursor = Cursors.Arrow;
            return;
        }

        // A press on a clip is a "pending" drag: only start moving/trimming once
        // the pointer actually moves past the threshold.
        if ((_drag == DragMode.MoveClip || _drag == DragMode.TrimL || _drag == DragMode.TrimR)
            && !_dragActivated)
        {
            // Moving less than 4 px on both axes keeps the press as a plain click, which only
            // selects the clip.
            if (Math.Abs(p.X - _dragStart.X) < 4 && Math.Abs(p.Y - _dragStart.Y) < 4) return;
            _dragActivated = true;       // threshold crossed: a real move/trim drag
        }

        switch (_drag)
        {
            case DragMode.Scrub:
                VM.PlayheadSec = Math.Max(0, RoundFrame(XToTime(p.X), FpsOf(null)));
                break;
            case DragMode.PanH:
                // Computed from the offset at mouse-down and the total delta; dragging right
                // brings earlier time into view.
                _hOffsetSec = Math.Max(0, _panStartOffset - (p.X - _dragStart.X) / VM.PxPerSec);
                BumpThumbEpoch();
                InvalidateVisual();
                break;
            case DragMode.MoveClip:
                if (_dragClip != null)
                {
                    double fps = FpsOf(_dragClip);
                    double dx = (p.X - _dragStart.X) / VM.PxPerSec;
                    // Vertical: retarget the clip onto the track row under the pointer when that
                    // row can host this kind of clip; the original row always accepts it. Any other
                    // row is marked as an invalid landing (red outline) and the original track is kept.
                    TrackRowVm? target = null;
                    _dropInvalid = false;
                    _dropInvalidTrackId = null;
                    // The row under the pointer decides the target track; with no row there, the
                    // original track is kept and no outline is drawn.
                    int ri = RowIndexAt(p);
                    if (ri >= 0 && ri < Rows.Count)
                    {
                        var row = Rows[ri];
                        if (row.TrackId == _dragOrigTrackId) target = row;
                        else if (CanDropOn(_dragClip, row)) target = row;
                        else { _dropInvalid = true; _dropInvalidTrackId = row.TrackId; }
                    }
                    _dragTargetTrackId = target?.TrackId ?? _dragOrigTrackId;

                    // Order: original start plus pointer delta, then snapping, then gap resolution
                    // for video and mock clips, then frame rounding. A non-main target row
                    // resolves against that row's clips. With no row under the pointer, a clip off
                    // the main track resolves against its own track. A main-track target skips
                    // resolution, so clips may overlap there.
                    double proposed = Math.Max(0, _dragOrigStart + dx);
                    proposed = SnapMoveStart(proposed, _dragClip);
                    if (_dragClip.Kind == "video" || _dragClip.Kind == "mock")
                    {
                        // Compares the snapped proposal with the start at mouse-down, so the gap
                        // search favours the side the user is dragging toward.
                        bool preferRight = proposed > _dragOrigStart;
                        if (target != null && !IsMainTrackRow(target))
                            proposed = ResolveMoveStartOn(_dragClip, target, proposed, preferRight);
                        else if (target == null && !IsMainVideoClip(_dragClip))
                            proposed = ResolveMoveStart(_dragClip, proposed, preferRight);
                    }
                    _dragClip.Dto.TlStart = Ticks.FromSec(RoundFrame(proposed, fps));
                    // The partner gets only the new start; moves never change its duration or
                    // source position.
                    SyncLinkedPreview(false);
                    InvalidateVisual();
                }
                break;
            case DragMode.TrimL:
                if (_dragClip != null)
                {
                    double fps = FpsOf(_dragClip);
                    double minClipSec = 1.0 / fps;
                    double speed = _dragClip.Dto.Speed > 0 ? _dragClip.Dto.Speed : 1.0;
                    double dx = (p.X - _dragStart.X) / VM.PxPerSec;
                    // The left edge cannot go before the point where source time 0 would sit: with
                    // a start of 10 s, source start 4 s and speed 2 this is 8 s. Video and mock
                    // clips off the main track also stop at the end of their left neighbour.
                    double leftMin = Math.Max(0, _dragOrigStart - _dragOrigSrcStart / speed);
                    if ((_dragClip.Kind == "video" || _dragClip.Kind == "mock") && !IsMainVideoClip(_dragClip))
                        leftMin = Math.Max(leftMin, LeftNeighborEnd(_dragClip));
                    // Keeps at least one frame of clip; if the neighbour limit is already past
                    // that point, both bounds meet and the start cannot move.
                    double rightMax = _dragOrigStart + _dragOrigDur - minClipSec;
                    if (rightMax < leftMin) rightMax = leftMin;
                    double newStart = Math.Clamp(SnapSec(_dragOrigStart + dx, _dragClip, false), leftMin, rightMax);
                    // Frame rounding can step past a bound, so the start is clamped again after
                    // rounding.
                    newStart = RoundFrame(newStart, fps);
                    if (newStart < leftMin) newStart = leftMin;
                    if (newStart > rightMax) newStart = rightMax;
                    double diff = newStart - _dragOrigStart;
                    // The end stays fixed while source start moves by diff times speed; pulling
                    // the edge 1 s left at speed 2 lengthens the clip by 1 s and moves source
                    // start back by 2 s.
                    double newDur = Math.Max(minClipSec, RoundFrame(_dragOrigDur - diff, fps));
                    double newSrcStart = Math.Max(0, RoundFrame(_dragOrigSrcStart + diff * speed, fps));
                    _dragClip.Dto.TlStart = Ticks.FromSec(newStart);
                    _dragClip.Dto.TlDur = Ticks.FromSec(newDur);
                    _dragClip.Dto.SrcStart = Ticks.FromSec(newSrcStart);
                    SyncLinkedPreview(true);
                    InvalidateVisual();
                }
                break;
            case DragMode.TrimR:
                if (_dragClip != null)
                {
                    double fps = FpsOf(_dragClip);
                    double minClipSec = 1.0 / fps;
                    double speed = _dragClip.Dto.Speed > 0 ? _dragClip.Dto.Speed : 1.0;
                    double dx = (p.X - _dragStart.X) / VM.PxPerSec;
                    double sourceDur = SourceDurSec(_dragClip);
                    // Remaining source time limits duration: a 60 s source, source start 10 s and
                    // speed 2 allow at most 25 s; an unknown source length leaves it unbounded.
                    double maxDur = sourceDur > 0 ? Math.Max(minClipSec, (sourceDur - _dragOrigSrcStart) / speed) : double.MaxValue;
                    if ((_dragClip.Kind == "video" || _dragClip.Kind == "mock") && !IsMainVideoClip(_dragClip))
                    {
                        double rightStart = RightNeighborStart(_dragClip);
                        // Video and mock clips off the main track also stop at the start of the
                        // next clip to the right.
                        if (rightStart != double.MaxValue)
                            maxDur = Math.Min(maxDur, Math.Max(minClipSec, rightStart - _dragOrigStart));
                    }
                    double rawDur = Math.Clamp(_dragOrigDur + dx, minClipSec, maxDur);
                    // The end edge, not the duration, is snapped, then turned back into a duration
                    // and clamped again.
                    rawDur = Math.Clamp(SnapSec(_dragOrigStart + rawDur, _dragClip, true) - _dragOrigStart, minClipSec, maxDur);
                    rawDur = RoundFrame(rawDur, fps);
                    // If rounding to the nearest frame overshoots maxDur, the value is floored to
                    // a whole frame so the end stays inside the source or neighbour limit.
                    if (rawDur > maxDur) rawDur = Math.Floor(maxDur * fps) / fps;
                    if (rawDur < minClipSec) rawDur = minClipSec;
                    _dragClip.Dto.TlDur = Ticks.FromSec(rawDur);
                    SyncLinkedPreview(true);
                    InvalidateVisual();
                }
                break;
        }
    }
    /// <summary>
    /// Parses as (mode is MoveClip, TrimL or TrimR) &amp;&amp; _dragActivated, so scrubbing,
    /// panning and pending presses do not count.
    /// </summary>
    public bool IsDragging => _drag is DragMode.MoveClip or DragMode.TrimL or DragMode.TrimR && _dragActivated;

    private async void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Read into locals; a commit clears the fields with ReleaseDrag before it awaits.
        var mode = _drag; var clip = _dragClip;
        // Same precedence as IsDragging: commit needs an activated clip drag, a valid drop row and
        // a clip. Any other release goes to CancelDrag, which reverts a move released over an
        // invalid row, horizontal part included.
        bool commit = _dragActivated && !_dropInvalid
                      && mode is DragMode.MoveClip or DragMode.TrimL or DragMode.TrimR
                      && clip is not null;

        if (commit && clip is not null)
        {
            // Every operation carries the new start; a move adds a track id only when the track
            // changed, and a trim adds duration and, for non-markers, source start.
            var op = new Operation
            {
                Type = mode == DragMode.MoveClip ? "clip.move" : "clip.trim",
                TimelineId = clip.TimelineId,
                ClipId = clip.Id,
                Start = Ticks.Sec(clip.Dto.TlStart),
            };
            if (mode == DragMode.MoveClip
                && _dragTargetTrackId != null && _dragTargetTrackId != _dragOrigTrackId)
                op.TrackId = _dragTargetTrackId;
            if (mode != DragMode.MoveClip)
            {
                op.Dur = Ticks.Sec(clip.Dto.TlDur);
                if (!clip.IsMarker)
                    op.SrcStart = Ticks.Sec(clip.Dto.SrcStart);
            }
            // Released before the commit is awaited, so moves made meanwhile leave the preview alone.
            var before = _beforeCanvas;
            _beforeCanvas = null;
            // The DTOs keep their preview values, which are the values being committed, while the
            // drag fields are cleared.
            ReleaseDrag();
            try
            {
                // With a main window and a snapshot the commit goes through CommitCanvasAsync with
                // the move or trim label; otherwise the single operation goes straight to the API.
                // Either failure is passed to ReportOpsError.
                if (MainWindow.Inst is not null && before is not null)
                    await MainWindow.Inst.CommitCanvasAsync(clip.TimelineId, before, op, mode == DragMode.MoveClip ? "移动" : "修剪");
                else
                    await Api!.ApplyOpsAsync(new[] { op });
            }
            catch (Exception ex) { MainWindow.ReportOpsError(ex, mode == DragMode.MoveClip ? "移动" : "修剪"); }
            return;
        }
        CancelDrag();
    }
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Ctrl zooms by 1.2 per notch and keeps the time under the pointer at the same x. With the
        // pointer at 350 px, offset 0 and 100 px/s, t is 2 s; zooming in to 120 px/s sets the
        // offset to 2 - 200/120 ≈ 0.33 s.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            var p = e.GetPosition(this);
            double t = XToTime(p.X);
            double f = e.Delta > 0 ? 1.2 : 1 / 1.2;
            VM.PxPerSec *= f;
            // keep zoom anchored under mouse
            _hOffsetSec = Math.Max(0, t - (p.X - HeaderW) / VM.PxPerSec);
            BumpThumbEpoch();
            InvalidateVisual();
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            // One 120-unit notch scrolls 240 px worth of time, 2.4 s at 100 px/s; scrolling up
            // moves toward earlier time, stopping at 0.
            _hOffsetSec = Math.Max(0, _hOffsetSec - e.Delta / 120.0 * 30d / VM.PxPerSec * 8);
            BumpThumbEpoch();
            InvalidateVisual();
        }
        else
        {
            // Plain wheel scrolls rows by the raw delta in pixels.
            _vOffsetPx = Math.Clamp(_vOffsetPx - e.Delta, 0, TotalHeight());
            InvalidateVisual();
        }
        e.Handled = true;
    }
    private double TotalHeight()
    {
        double h = 0;
        foreach (var r in Rows) h += r.Height + RowGap;
        // Maximum vertical scroll is the content height minus the area below the ruler, plus 40 px
        // of slack, and never below 0.
        return Math.Max(0, h - (ActualHeight - RulerH) + 40);
    }
}
