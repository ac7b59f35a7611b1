/*
 * Wraps a group record for display and reads each value from it at the time of access.
 */
namespace V17Gui;

public class GroupItemVm
{
    private readonly GroupDto _g;

    public GroupItemVm(GroupDto g)
    {
        _g = g;
    }

    public string Id => _g.Id;
    public string Kind => _g.Kind;
    public int MemberCount => _g.Members.Count;
    /// <summary>
    /// A blank or whitespace-only title falls back to a fixed prefix followed by the group Id.
    /// </summary>
    public string TitleText => string.IsNullOrWhiteSpace(_g.Title) ? ("组 " + _g.Id) : _g.Title;
}
