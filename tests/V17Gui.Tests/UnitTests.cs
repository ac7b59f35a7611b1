/*
 * Offline checks of the formatting helpers and of how StripUrl handles the culture.
 */
using System.Globalization;

namespace V17Gui.Tests;

public class UnitTests
{
    [Fact]
    public void TicksFmt_shows_tenths_under_an_hour_and_hours_above()
    {
        Assert.Equal("00:00.7", Ticks.Fmt(90000));
        // 3725 s is 1 h 2 min 5 s, so above an hour the tenths give way to hours.
        Assert.Equal("01:02:05", Ticks.Fmt(Ticks.FromSec(3725)));
    }

    [Fact]
    public void GroupTitleText_falls_back_to_the_id_when_blank() =>
        Assert.Equal("组 g1", new GroupItemVm(new GroupDto { Id = "g1", Title = "  " }).TitleText);

    [Fact]
    public void TimelineDurationText_formats_the_duration() =>
        Assert.Equal("00:14.0", new TimelineItemVm(new TimelineDto { Duration = Ticks.FromSec(14) }, false, false).DurationText);

    [Fact]
    public void StripUrl_writes_invariant_numbers_whatever_the_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // German uses a comma as decimal separator, so a culture-bound format would write 1,5. The
        // culture is restored in finally so it doesn't leak into other tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Assert.EndsWith("/api/media/m%201/strip?start=1.5&interval=0.25&count=4&w=96&h=54", new ApiClient().StripUrl("m 1", 1.5, 0.25, 4, 96, 54)); }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
