/*
 * Turns a workspace of timelines, groups, notes and issues into bindable rows of clip view models,
 * and provides chat entries styled by role. AppVm is one shared instance. Setting
 * CurrentTimelineId or CurrentGroupId calls Refresh, which rebuilds Rows from Workspace on the UI
 * thread, fills each clip's note and issue badge counts, then raises ViewChanged. A selected group
 * takes precedence over the selected timeline.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace V17Gui;

/// <summary>
/// One displayed lane: a single track of a timeline or, in group mode, one composite lane for a
/// whole timeline.
/// </summary>
public class TrackRowVm
{
    public string TimelineId { get; init; } = "";
    public string TimelineName { get; init; } = "";
    public string TrackId { get; init; } = "";
    public string Kind { get; init; } = "video";
    public string Label { get; init; } = "";
    public double Height { get; set; } = 56;
    public ObservableCollection<ClipVm> Clips { get; set; } = new();
    /// <summary>
    /// Marker clips drawn over the row. Only group mode fills this list, and badge counts are kept
    /// for these clips as well as for Clips.
    /// </summary>
    public List<ClipVm> MarkerOverlays { get; } = new();
}

public class ClipVm : INotifyPropertyChanged
{
    public ClipDto Dto { get; }
    public string TimelineId { get; init; } = "";
    public Dictionary<long, ImageSource> Thumbs { get; } = new();
    public HashSet<long> ThumbPending { get; } = new();
    public ClipVm(ClipDto dto, string timelineId)
    {
        Dto = dto;
        TimelineId = timelineId;
    }
    public string Id => Dto.Id;
    public string Kind => Dto.Kind;
    public string Label => Dto.Label;
    public long TlStart => Dto.TlStart;
    public long TlDur => Dto.TlDur;
    public long SrcStart => Dto.SrcStart;
    public string SourceId => Dto.SourceId;
    public double StartSec => Ticks.Sec(Dto.TlStart);
    public double DurSec => Ticks.Sec(Dto.TlDur);
    public bool IsMarker => Dto.Kind == "marker";
    public bool IsSubtitle => Dto.Kind == "subtitle";
    /// <summary>
    /// Only the two badge counts raise PropertyChanged. The other properties read through to the
    /// DTO and never notify.
    /// </summary>
    private int _noteCount; public int NoteCount { get => _noteCount; set { _noteCount = value; PropertyChanged?.Invoke(this, new(nameof(NoteCount))); } }
    private int _issueCount; public int IssueCount { get => _issueCount; set { _issueCount = value; PropertyChanged?.Invoke(this, new(nameof(IssueCount))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public class ChatItemVm
{
    public string Role { get; init; } = "agent";
    public string Text { get; init; } = "";
    public string Time { get; init; } = DateTime.Now.ToString("HH:mm:ss");
    public List<string>? OpLines { get; init; }
    /// <summary>
    /// Any role not listed here is shown as its raw string.
    /// </summary>
    public string RoleText => Role switch { "user"=>"你","agent"=>"agent","plan"=>"计划","applied"=>"已应用","system"=>"系统","error"=>"错误",_=>Role };
    public string RoleBadge => Role switch { "user"=>"你","agent"=>"A","plan"=>"计","applied"=>"✓","error"=>"!",_=>"系" };
    /// <summary>
    /// Each read builds and freezes a new brush through ClipColors.Brush, so all of these colors
    /// get alpha 230.
    /// </summary>
    public System.Windows.Media.Brush Accent => Role switch {
        "user"=>ClipColors.Brush("#4FC3F7"),"agent"=>ClipColors.Brush("#4DB6AC"),"plan"=>ClipColors.Brush("#8BC34A"),
        "applied"=>ClipColors.Brush("#26A69A"),"error"=>ClipColors.Brush("#EF5350"),_=>ClipColors.Brush("#8B93A1") };
    public System.Windows.Media.Brush Bg => Role switch {
        "user"=>ClipColors.Brush("#264A66"),"error"=>ClipColors.Brush("#662B22"),"plan"=>ClipColors.Brush("#2F3B2B"),
        "applied"=>ClipColors.Brush("#233530"),"system"=>ClipColors.Brush("#33383F"),_=>ClipColors.Brush("#2A2F39") };
    public System.Windows.HorizontalAlignment Align => Role=="user" ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
}

public class AppVm : INotifyPropertyChanged
{
    /// <summary>
    /// The UI property needs a running WPF Application.
    /// </summary>
    public static AppVm Inst { get; } = new AppVm();
    public System.Windows.Threading.Dispatcher Ui => System.Windows.Application.Current.Dispatcher;
    public WorkspaceDto? Workspace { get; set; }
    /// <summary>
    /// Assigning Workspace does not rebuild the rows. These two setters do, by calling Refresh
    /// before they raise their change notification.
    /// </summary>
    private string? _currentTimelineId; public string? CurrentTimelineId { get => _currentTimelineId; set { _currentTimelineId = value; Refresh(); Changed(nameof(CurrentTimelineId)); } }
    private string? _currentGroupId; public string? CurrentGroupId { get => _currentGroupId; set { _currentGroupId = value; Refresh(); Changed(nameof(CurrentGroupId)); } }
    private double _playheadSec; public double PlayheadSec { get => _playheadSec; set { _playheadSec = value; Changed(nameof(PlayheadSec)); Changed(nameof(PlayheadText)); } }
    public string PlayheadText => TimeSpan.FromSeconds(_playheadSec).ToString(@"mm\:ss\.f");
    /// <summary>
    /// Zoom is clamped, so setting 5000 stores 2000 and setting 0 stores 0.5.
    /// </summary>
    private double _pxPerSec = 100; public double PxPerSec { get => _pxPerSec; set { _pxPerSec = Math.Clamp(value, 0.5, 2000); Changed(nameof(PxPerSec)); } }
    private ClipVm? _selectedClip; public ClipVm? SelectedClip { get => _selectedClip; set { _selectedClip = value; Changed(nameof(SelectedClip)); Changed(nameof(SelectedClipInfo)); } }
    /// <summary>
    /// Labels appear only for markers and subtitles. For example, a marker at 600000 ticks with
    /// zero length and label Intro gives "marker 00:05.0 +00:00.0 Intro".
    /// </summary>
    public string SelectedClipInfo => SelectedClip is { } c ? $"{c.Kind} {Ticks.Fmt(c.TlStart)} +{Ticks.Fmt(c.TlDur)} {(c.IsMarker||c.IsSubtitle ? c.Label : "")}" : "";
    public ObservableCollection<TrackRowVm> Rows { get; } = new();
    public ObservableCollection<ChatItemVm> Chat { get; } = new();

    public event Action? ViewChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh()
    {
        // With no workspace the rows are cleared before VerifyAccess runs, so this path does not
        // check which thread it is on.
        var ws = Workspace; if (ws == null) { Rows.Clear(); return; }
        // Throws when called from any thread other than the application dispatcher's thread.
        Ui.VerifyAccess();
        Rows.Clear();
        // Group mode builds one composite row for each member timeline whose id exists in the
        // workspace. Members whose timeline is missing are skipped.
        if (CurrentGroupId != null && ws.Groups.TryGetValue(CurrentGroupId, out var g))
        {
            foreach (var m in g.Members)
            {
                if (!ws.Timelines.TryGetValue(m.TimelineId, out var t)) continue;
                var row = new TrackRowVm { TimelineId = t.Id, TimelineName = t.Name, TrackId = "composite", Kind = "composite", Label = t.Name, Height = 44 };
                foreach (var trk in t.Tracks) foreach (var c in trk.Clips)
                {
                    var vm = new ClipVm(c, t.Id);
                    // Markers from any track become overlays. Other clips are kept only from video
                    // tracks, so audio and subtitle clips are dropped here.
                    if (c.Kind == "marker") row.MarkerOverlays.Add(vm);
                    else if (trk.Kind == "video") row.Clips.Add(vm);
                }
                // Clips are gathered track by track, so they are sorted again by start tick into a
                // new collection.
                row.Clips = row.Clips.OrderBy(c => c.TlStart).ToObservable();
                Rows.Add(row);
            }
        }
        else if (CurrentTimelineId != null && ws.Timelines.TryGetValue(CurrentTimelineId, out var tl))
        {
            foreach (var trk in tl.Tracks)
            {
                // Empty subtitle tracks are hidden, but empty tracks of other kinds still get a
                // row.
                if (trk.Kind == "subtitle" && trk.Clips.Count == 0) continue;
                var row = new TrackRowVm { TimelineId = tl.Id, TimelineName = tl.Name, TrackId = trk.Id, Kind = trk.Kind, Label = trk.Name,
                    Height = trk.Kind == "subtitle" ? 26 : trk.Kind == "marker" ? 30 : 56 };
                foreach (var c in trk.Clips) row.Clips.Add(new ClipVm(c, tl.Id));
                Rows.Add(row);
            }
        }
        // Badges are filled only after all rows exist, and ViewChanged is then raised once for
        // each rebuild.
        UpdateBadgeCounts();
        ViewChanged?.Invoke();
    }

    public void UpdateBadgeCounts()
    {
        var ws = Workspace; if (ws == null) return;
        foreach (var row in Rows)
            foreach (var c in row.Clips.Concat(row.MarkerOverlays))
            {
                // Each clip scans every note and every issue, so the cost grows with the number of
                // clips times the number of notes plus issues. Issues with status "resolved" are
                // not counted.
                c.NoteCount = ws.Notes.Values.Count(n => n.Anchor.ClipId == c.Id);
                c.IssueCount = ws.Issues.Values.Count(i => i.Anchor.ClipId == c.Id && i.Status != "resolved");
            }
    }

    /// <summary>
    /// Returns the end of the latest clip in seconds, ignoring marker overlays, or 0 when there are
    /// no rows or clips.
    /// </summary>
    public double ViewDurationSec()
    {
        double end = 0;
        foreach (var r in Rows) foreach (var c in r.Clips) end = Math.Max(end, c.StartSec + c.DurSec);
        return end;
    }

    /// <summary>
    /// Returns the total of marker overlays across all rows plus the row count. Overlays exist only
    /// in group mode.
    /// </summary>
    public (int markers, int rows) GroupStats()
    {
        int m = 0; foreach (var r in Rows) m += r.MarkerOverlays.Count;
        return (m, Rows.Count);
    }

    private void Changed([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}

public static class Ext
{
    /// <summary>
    /// Copies the sequence in order into a new ObservableCollection.
    /// </summary>
    public static ObservableCollection<T> ToObservable<T>(this IEnumerable<T> src) { var o = new ObservableCollection<T>(); foreach (var i in src) o.Add(i); return o; }
}
