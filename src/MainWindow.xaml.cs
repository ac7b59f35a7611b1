/*
 * Loads the workspace from the backend into the shared AppVm, fills the timeline and group lists,
 * and turns list choices, menu commands and zoom buttons into view-model or canvas calls. Canvas
 * edits come back through SnapshotForCanvas and CommitCanvasAsync: placements are copied first,
 * and one op is committed. On failure the copy is restored; on success the whole workspace is
 * reloaded. Backend failures handled here end up as error entries in the chat.
 */
using System.Windows;
using System.Windows.Controls;

namespace V17Gui;

public partial class MainWindow : Window
{
    public static MainWindow? Inst { get; private set; }
    private readonly ApiClient _api = new();
    private AppVm VM => AppVm.Inst;

    public MainWindow()
    {
        Inst = this;
        InitializeComponent();
        DataContext = VM;
        Timeline.Api = _api;
        VM.ViewChanged += ShowGroupStats;
        // Loading waits for Loaded, so the lists and canvas exist before their sources are set.
        Loaded += async (_, _) => await LoadWorkspaceAsync();
    }

    /// <summary>
    /// Keeps the current timeline while it still exists, else takes the first one; a failure to
    /// reach the backend becomes an error entry and leaves the canvas empty.
    /// </summary>
    private async Task LoadWorkspaceAsync()
    {
        try { VM.Workspace = await _api.GetWorkspaceAsync(); }
        catch (Exception ex) { ReportOpsError(ex, "加载工作区"); return; }
        var ws = VM.Workspace;
        // Both lists are rebuilt from scratch on every load. Each timeline row gets its indexed
        // and proxied flags from EveryAsset.
        TimelineList.ItemsSource = ws.Timelines.Values.Select(t => new TimelineItemVm(t, EveryAsset(ws, t, a => a.Indexed), EveryAsset(ws, t, a => a.Proxied))).ToList();
        GroupList.ItemsSource = ws.Groups.Values.Select(g => new GroupItemVm(g)).ToList();
        var keep = VM.CurrentTimelineId is { } id && ws.Timelines.ContainsKey(id);
        // A vanished or unset current id falls back to the first key, or to null when there are no
        // timelines.
        VM.CurrentTimelineId = keep ? VM.CurrentTimelineId : ws.Timelines.Keys.FirstOrDefault();
        Timeline.FollowPlayhead();
    }

    /// <summary>A timeline is indexed, or proxied, when every media asset that its clips use is.</summary>
    private static bool EveryAsset(WorkspaceDto ws, TimelineDto tl, Func<MediaAssetDto, bool> flag) =>
        tl.Tracks.SelectMany(t => t.Clips).Select(c => ws.Media.GetValueOrDefault(c.SourceId)).OfType<MediaAssetDto>().All(flag);

    private void OnTimelineChosen(object sender, SelectionChangedEventArgs e)
    {
        if (TimelineList.SelectedItem is not TimelineItemVm t) return;
        // Clearing the group selection fires OnGroupChosen with nothing selected, and that handler
        // returns at once, so the two lists never keep reselecting each other.
        GroupList.SelectedItem = null;
        VM.CurrentGroupId = null;
        VM.CurrentTimelineId = t.Id;
    }

    private void OnGroupChosen(object sender, SelectionChangedEventArgs e)
    {
        if (GroupList.SelectedItem is not GroupItemVm g) return;
        TimelineList.SelectedItem = null;
        VM.CurrentGroupId = g.Id;
    }

    private async void OnImport(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var tl = await _api.ImportAsync(dialog.FolderName);
            // The workspace is reloaded before the new id is set, so the imported timeline is
            // already present; the timeline the reload picked is then overridden.
            await LoadWorkspaceAsync();
            VM.CurrentGroupId = null;
            VM.CurrentTimelineId = tl.Id;
            Timeline.FitTimeline(VM.ViewDurationSec());
        }
        catch (Exception ex) { ReportOpsError(ex, "导入目录"); }
    }

    private async void OnNewTask(object sender, RoutedEventArgs e)
    {
        var dialog = new TaskWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            await _api.CreateTaskAsync(dialog.TaskName, dialog.Description);
            // The chat entry is added only after the backend has accepted the task.
            VM.Chat.Add(new ChatItemVm { Role = "user", Text = dialog.TaskName + "\n" + dialog.Description });
        }
        catch (Exception ex) { ReportOpsError(ex, "新建任务"); }
    }

    private void OnZoomOut(object sender, RoutedEventArgs e) => Timeline.ZoomAtCenter(1 / 1.2);
    private void OnZoomIn(object sender, RoutedEventArgs e) => Timeline.ZoomAtCenter(1.2);
    private void OnFit(object sender, RoutedEventArgs e) => Timeline.FitTimeline(VM.ViewDurationSec());
    private void OnResetZoom(object sender, RoutedEventArgs e) => Timeline.ResetZoom();

    /// <summary>In group view the status line also shows the group's rows and markers.</summary>
    private void ShowGroupStats()
    {
        var (markers, rows) = VM.GroupStats();
        // The stats are computed on every view change but shown only while the current group id
        // still exists in the workspace; otherwise the text is cleared.
        GroupStatsText.Text = VM.CurrentGroupId is { } id && VM.Workspace?.Groups.ContainsKey(id) == true ? $"{rows} 行 · {markers} 标记" : "";
    }

    /// <summary>
    /// Copies values out of the clips, so later edits to the live ClipDto objects leave the
    /// snapshot unchanged. An unknown timeline gives an empty list.
    /// </summary>
    public List<ClipSpecDto> SnapshotForCanvas(string timelineId) =>
        (VM.Workspace?.Timelines.GetValueOrDefault(timelineId)?.Tracks ?? new()).SelectMany(t => t.Clips)
            .Select(c => new ClipSpecDto { Id = c.Id, TrackId = c.TrackId, TlStart = c.TlStart, TlDur = c.TlDur, SrcStart = c.SrcStart, Speed = c.Speed })
            .ToList();

    /// <summary>
    /// Sends the op. On failure the timeline's clips go back to the snapshot, track included, and
    /// the exception goes on to the caller; on success the op is logged and the workspace reloaded.
    /// </summary>
    public async Task CommitCanvasAsync(string timelineId, List<ClipSpecDto> before, Operation op, string label)
    {
        try { await _api.ApplyOpsAsync(new[] { op }); }
        catch
        {
            // The failed op is undone locally before the exception is rethrown, so the caller
            // reports it against a canvas already back at the snapshot.
            RestoreClips(timelineId, before);
            VM.Refresh();
            throw;
        }
        VM.Chat.Add(new ChatItemVm { Role = "applied", Text = label, OpLines = new() { OpLine(op) } });
        // A successful op is not patched in locally; the reload replaces the workspace with the
        // backend's version.
        await LoadWorkspaceAsync();
    }

    private void RestoreClips(string timelineId, List<ClipSpecDto> before)
    {
        if (VM.Workspace?.Timelines.GetValueOrDefault(timelineId) is not { } tl) return;
        foreach (var track in tl.Tracks)
            foreach (var c in track.Clips.ToList())
            {
                // Iterates over a copy of the list because a clip may be removed from it below.
                // Clips absent from the snapshot are left alone.
                if (before.Find(s => s.Id == c.Id) is not { } s) continue;
                (c.TrackId, c.TlStart, c.TlDur, c.SrcStart, c.Speed) = (s.TrackId, s.TlStart, s.TlDur, s.SrcStart, s.Speed);
                // A clip stays put when its snapshot track is this one, or when that track no
                // longer exists; otherwise it moves home. If the loop meets it again there, its
                // TrackId already matches.
                if (s.TrackId == track.Id || tl.Tracks.Find(t => t.Id == s.TrackId) is not { } home) continue;
                track.Clips.Remove(c);
                home.Clips.Add(c);
            }
    }

    /// <summary>
    /// A move of c-interview to 20 s on v2 reads "clip.move c-interview @ 20s → v2". The "0.###"
    /// format keeps up to three decimals, so 3.5 prints as 3.5.
    /// </summary>
    private static string OpLine(Operation op) =>
        $"{op.Type} {op.ClipId} @ {op.Start:0.###}s"
        + (op.TrackId is null ? "" : $" → {op.TrackId}")
        + (op.Dur is null ? "" : $" 时长 {op.Dur:0.###}s")
        + (op.SrcStart is null ? "" : $" 源 {op.SrcStart:0.###}s");

    public static void ReportOpsError(Exception ex, string label) =>
        AppVm.Inst.Chat.Add(new ChatItemVm { Role = "error", Text = $"{label}失败：{ex.Message}" });
}
