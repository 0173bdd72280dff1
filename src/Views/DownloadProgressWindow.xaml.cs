/*
 * A small dialog owned by the main window that shows a progress ring, a percentage and a status
 * line. Report and Close can be called from any thread because both marshal onto the window's
 * dispatcher. Report clamps the value and rebuilds the arc path each time.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace _4KWallpaper.Views;

public partial class DownloadProgressWindow : Window
{
    /// <summary>
    /// These values match the 90×90 grid: the centre is at (45,45) and the radius 42 fits the
    /// 84-wide ellipse. The start point (45, 45−42 = 3) is the top of the circle.
    /// </summary>
    private const double Center = 45;
    private const double Radius = 42;
    private const double StartX = 45;
    private const double StartY = 3;

    public DownloadProgressWindow(string title = "正在下载壁纸...")
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        TitleText.Text = title;
        ProgressPath.Visibility = Visibility.Hidden;
    }

    public void Report(double percent, string? status = null)
    {
        Dispatcher.Invoke(() =>
        {
            // Clamps the value to 0–100, so 130 shows as 100% and −5 as 0%.
            percent = Math.Max(0, Math.Min(100, percent));
            UpdateRing(percent);
            PercentText.Text = $"{percent:F0}%";
            if (!string.IsNullOrEmpty(status)) StatusText.Text = status;
        });
    }

    private void UpdateRing(double percent)
    {
        // At zero the path is hidden, since an arc from the start point to itself would draw
        // nothing.
        if (percent <= 0)
        {
            ProgressPath.Visibility = Visibility.Hidden;
            return;
        }
        ProgressPath.Visibility = Visibility.Visible;
        // SVG 弧线绘制：从顶部开始顺时针
        // 整圈特殊处理
        if (percent >= 99.99)
        {
            // 完整圆
            var circle = FormattableString.Invariant($"M {StartX:F2},{StartY:F2} A {Radius:F2},{Radius:F2} 0 1 1 {StartX:F2},{Center + Radius:F2} A {Radius:F2},{Radius:F2} 0 1 1 {StartX:F2},{StartY:F2}");
            // At a full turn the start and end points coincide, so the ring is drawn as two half
            // arcs through the bottom point (45, 87).
            ProgressPath.Data = Geometry.Parse(circle);
            return;
        }
        // 普通弧线
        var angle = (percent / 100.0) * 2 * Math.PI; // 百分比转弧度
        // The angle is measured clockwise from the top. For 25%, the angle is π/2 and the end
        // point is (87,45).
        double endX = Center + Radius * Math.Sin(angle);
        double endY = Center - Radius * Math.Cos(angle);
        // The large-arc flag makes the arc take the longer way past 50%. For 75%, the end point is
        // (3,45) with the flag set to 1.
        int largeArc = percent > 50 ? 1 : 0;
        // Invariant formatting keeps '.' as the decimal separator whatever the current culture, so
        // the path string parses correctly.
        var data = FormattableString.Invariant($"M {StartX:F2},{StartY:F2} A {Radius:F2},{Radius:F2} 0 {largeArc} 1 {endX:F2},{endY:F2}");
        ProgressPath.Data = Geometry.Parse(data);
    }

    public new void Close()
    {
        // Because it uses new, this only hides Window.Close when called through a
        // DownloadProgressWindow reference. A call through a plain Window reference goes straight
        // to the base method.
        Dispatcher.Invoke(() => base.Close());
    }
}
