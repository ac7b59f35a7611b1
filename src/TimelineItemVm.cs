/*
 * Display wrapper for a timeline record: Id, Name and duration are read from the record, while the
 * indexed and proxied flags are fixed when it is built.
 */
namespace V17Gui;

public class TimelineItemVm
{
    private readonly TimelineDto _tl;

    public TimelineItemVm(TimelineDto tl, bool indexed, bool proxied)
    {
        _tl = tl;
        Indexed = indexed;
        Proxied = proxied;
    }

    public string Id => _tl.Id;
    public string Name => _tl.Name;
    public bool Indexed { get; }
    public bool Proxied { get; }

    public string DurationText => Ticks.Fmt(_tl.Duration);
}
