/*
 * Mirrors the backend's JSON. The workspace holds media, timelines, groups, notes and issues keyed
 * by id, each timeline holds an ordered list of tracks, and each track holds its clips. Clip and
 * media times are long tick counts. Operation carries seconds as doubles and leaves its optional
 * fields null when they play no part.
 */
namespace V17Gui;

// Data classes shared with the backend. Times are ticks of Ticks.Tps; Operation alone speaks seconds.
public class WorkspaceDto
{
    /// <summary>
    /// Initialised to empty, so a workspace whose JSON omits a collection still yields an empty
    /// dictionary.
    /// </summary>
    public Dictionary<string, MediaAssetDto> Media { get; set; } = new();
    public Dictionary<string, TimelineDto> Timelines { get; set; } = new();
    public Dictionary<string, GroupDto> Groups { get; set; } = new();
    public Dictionary<string, NoteDto> Notes { get; set; } = new();
    public Dictionary<string, IssueDto> Issues { get; set; } = new();
}

public class MediaAssetDto
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public long Duration { get; set; }
    public bool Indexed { get; set; }
    public bool Proxied { get; set; }
}

public class TimelineDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double Fps { get; set; }
    public long Duration { get; set; }
    public List<TrackDto> Tracks { get; set; } = new();
}

public class TrackDto
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "video";
    public string Name { get; set; } = "";
    public List<ClipDto> Clips { get; set; } = new();
}

public class ClipDto
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Repeats the id of the track whose Clips list holds this clip; RestoreClips keeps the two in
    /// step when it moves a clip back.
    /// </summary>
    public string TrackId { get; set; } = "";
    public string Kind { get; set; } = "video";
    public string Label { get; set; } = "";
    public string SourceId { get; set; } = "";
    public long TlStart { get; set; }
    public long TlDur { get; set; }
    public long SrcStart { get; set; }
    /// <summary>
    /// Defaults to 1, so a clip whose JSON has no speed still reads as 1.
    /// </summary>
    public double Speed { get; set; } = 1;
    public string? Color { get; set; }
    /// <summary>
    /// An empty string means no partner; the import test expects a linked video clip and audio clip
    /// to carry each other's ids.
    /// </summary>
    public string LinkId { get; set; } = "";
}

public class GroupDto
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public List<GroupMemberDto> Members { get; set; } = new();
}

public class GroupMemberDto
{
    public string TimelineId { get; set; } = "";
}

public class AnchorDto
{
    public string ClipId { get; set; } = "";
}

public class NoteDto
{
    public AnchorDto Anchor { get; set; } = new();
}

public class IssueDto
{
    public AnchorDto Anchor { get; set; } = new();
    public string Status { get; set; } = "";
}

public class Operation
{
    public string Type { get; set; } = "";
    public string TimelineId { get; set; } = "";
    public string ClipId { get; set; } = "";
    public double Start { get; set; }
    /// <summary>
    /// Null fields are dropped from the request by ApiClient's options. The tests set TrackId for a
    /// move to another track, and Dur with SrcStart for a trim.
    /// </summary>
    public string? TrackId { get; set; }
    public double? Dur { get; set; }
    public double? SrcStart { get; set; }
}

/// <summary>One clip's placement in the canvas snapshot taken before a drag.</summary>
public class ClipSpecDto
{
    public string Id { get; set; } = "";
    public string TrackId { get; set; } = "";
    public long TlStart { get; set; }
    public long TlDur { get; set; }
    public long SrcStart { get; set; }
    public double Speed { get; set; } = 1;
}
