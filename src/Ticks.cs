/*
 * Converts integer ticks, at 120000 per second, to and from seconds and formats them as clock
 * text.
 */
namespace V17Gui;

public static class Ticks
{
    public const long Tps = 120000;
    public static double Sec(long t) => t / (double)Tps;
    public static long FromSec(double s) => (long)Math.Round(s * Tps);
    public static string Fmt(long t)
    {
        var ts = TimeSpan.FromSeconds(Sec(t));
        // For example, 180000 ticks is 1.5 s and shows as 00:01.5.
        return ts.Hours > 0 ? $"{ts.Hours:00}:{ts.Minutes:00}:{ts.Seconds:00}" : $"{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds/100:0}";
    }
}
