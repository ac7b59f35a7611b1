/*
 * Builds frozen, slightly translucent brushes from hex color strings, with fixed colors for each
 * clip kind and a Parse that returns null instead of throwing.
 */
using System.Windows.Media;
namespace V17Gui;

public static class ClipColors
{
    public static SolidColorBrush Video() => Brush("#2E5E8C");
    public static SolidColorBrush Audio() => Brush("#2F7D5B");
    public static SolidColorBrush Marker() => Brush("#E91E63");
    public static SolidColorBrush Subtitle() => Brush("#5A6270");
    public static SolidColorBrush Mock() => Brush("#6B5B8C");
    public static SolidColorBrush? Parse(string? hex)
    {
        try { if (string.IsNullOrWhiteSpace(hex)) return null; return Brush(hex); } catch { return null; }
    }
    public static SolidColorBrush Brush(string hex)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        // Alpha 230 of 255 replaces any alpha given in the input, so every brush is about 90%
        // opaque.
        c.A = 230;
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
