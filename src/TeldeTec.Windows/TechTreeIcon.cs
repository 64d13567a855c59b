/*
 * Renders the window icon in code. The shapes are drawn into a DrawingVisual, rasterised into a
 * 64×64 bitmap at 96 DPI, and wrapped in a BitmapFrame that a WPF window accepts as its Icon.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TeldeTec.Windows;

// 窗口图标：在代码中绘制的绿色圆角方块与一棵简笔树。
internal static class TechTreeIcon
{
    public static ImageSource CreateImageSource()
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The fill reuses the transfer client's brand colour constants, so both windows' icons
            // share that colour.
            context.DrawRoundedRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(DownloadClient.MainForm.BrandR, DownloadClient.MainForm.BrandG, DownloadClient.MainForm.BrandB)), null, new Rect(0, 0, 64, 64), 14, 14);
            var white = new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            context.DrawLine(white, new System.Windows.Point(32, 52), new System.Windows.Point(32, 14));
            context.DrawLine(white, new System.Windows.Point(32, 36), new System.Windows.Point(18, 24));
            context.DrawLine(white, new System.Windows.Point(32, 30), new System.Windows.Point(46, 20));
            // The dots are centred on the trunk top and the two branch ends. With radius 6 they
            // cover the round caps of the 5-wide lines.
            foreach (var (x, y) in new[] { (32, 14), (18, 24), (46, 20) })
                context.DrawEllipse(System.Windows.Media.Brushes.White, null, new System.Windows.Point(x, y), 6, 6);
        }
        // At 96 DPI, 64 pixels equal the 64 device-independent units used by the drawing
        // coordinates.
        var bitmap = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return BitmapFrame.Create(bitmap);
    }
}
