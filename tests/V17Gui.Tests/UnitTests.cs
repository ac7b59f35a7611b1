namespace V17Gui.Tests;

public class UnitTests
{
    [Fact]
    public void TicksFmt_shows_tenths_under_an_hour_and_hours_above()
    {
        Assert.Equal("00:00.7", Ticks.Fmt(90000));
        Assert.Equal("01:02:05", Ticks.Fmt(Ticks.FromSec(3725)));
    }

    [Fact]
    public void GroupTitleText_falls_back_to_the_id_when_blank() =>
        Assert.Equal("组 g1", new GroupItemVm(new GroupDto { Id = "g1", Title = "  " }).TitleText);

    [Fact]
    public void TimelineDurationText_formats_the_duration() =>
        Assert.Equal("00:14.0", new TimelineItemVm(new TimelineDto { Duration = Ticks.FromSec(14) }, false, false).DurationText);
}
