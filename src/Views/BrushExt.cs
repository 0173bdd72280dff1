/*
 * A string extension that parses a colour text into a new SolidColorBrush, and one that wraps a
 * Color in a brush.
 */
using System.Windows.Media;
namespace _4KWallpaper.Views
{
    public static class BrushExt
    {
        public static Brush ToBrush(this string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        public static SolidColorBrush ToSolidColorBrush(this Color c)
            => new SolidColorBrush(c);
    }
}
