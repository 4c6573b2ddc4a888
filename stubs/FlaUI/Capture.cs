// Stand-in for FlaUI's screen capture on hosts without Windows: it is not FlaUI. The "screen" is
// the stand-in desktop's bounds; each element is drawn as its box and its name into a real bitmap.
using System;
using System.Drawing;
using System.Text.Json.Nodes;

namespace FlaUI.Core.Capturing
{
    public sealed class CaptureImage : IDisposable
    {
        internal CaptureImage(Bitmap bitmap) => Bitmap = bitmap;

        public Bitmap Bitmap { get; }

        public void Dispose() => Bitmap.Dispose();
    }

    public static class Capture
    {
        public static CaptureImage Screen(int screenIndex = -1) => Rectangle(StandInDesktop.Bounds(StandInDesktop.Root));

        /// <summary>Screen coordinates; parts outside the desktop stay white.</summary>
        public static CaptureImage Rectangle(Rectangle bounds)
        {
            var bitmap = new Bitmap(bounds.Width, bounds.Height);
            using var graphics = Graphics.FromImage(bitmap);
            using var font = new Font(FontFamily.GenericSansSerif, 12);
            graphics.Clear(Color.White);
            graphics.TranslateTransform(-bounds.X, -bounds.Y);
            foreach (var node in StandInDesktop.Preorder(StandInDesktop.Root))
            {
                var box = StandInDesktop.Bounds(node);
                if (box.IsEmpty) continue;
                graphics.DrawRectangle(Pens.Gray, box);
                if (node["name"]?.GetValue<string>() is string name)
                    graphics.DrawString(name, font, Brushes.Black, box.X + 4, box.Y + 4);
            }
            return new CaptureImage(bitmap);
        }
    }
}
