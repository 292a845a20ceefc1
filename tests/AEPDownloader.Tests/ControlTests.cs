using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace AEPDownloader.Tests
{
    /// <summary>
    /// The program's own progress bar and button, painted into a bitmap as a window repaints them.
    /// </summary>
    public class ControlTests
    {
        private static readonly bool VisualStyles;

        static ControlTests()
        {
            // The bar draws itself only under visual styles, which Mono gives with the GTK theme.
            // The theme is read once, so the program started by other tests keeps its own.
            Environment.SetEnvironmentVariable("MONO_VISUAL_STYLES", "gtkplus");
            Application.EnableVisualStyles();
            VisualStyles = Application.RenderWithVisualStyles;
            Environment.SetEnvironmentVariable("MONO_VISUAL_STYLES", null);
        }

        private sealed class PaintedBar : ProgressBarEx
        {
            public void Paint(PaintEventArgs e) { OnPaint(e); }
        }

        private sealed class PaintedButton : ButtonEx
        {
            public void Paint(PaintEventArgs e) { OnPaint(e); }
        }

        private static Bitmap Draw(Control control, Action<PaintEventArgs> paint, Rectangle clip)
        {
            Bitmap bitmap = new Bitmap(control.ClientSize.Width, control.ClientSize.Height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.SetClip(clip);
                paint(new PaintEventArgs(graphics, clip));
            }
            return bitmap;
        }

        /// <summary>
        /// Repainting the right half alone must give that half the pixels of a whole repaint.
        /// </summary>
        private static void AssertAPartIsDrawnAsInTheWhole(Control control, Action<PaintEventArgs> paint)
        {
            Rectangle whole = control.ClientRectangle;
            Rectangle right = Rectangle.FromLTRB(whole.Width / 2, 0, whole.Width, whole.Height);
            int differing = 0;
            using (Bitmap all = Draw(control, paint, whole))
            using (Bitmap part = Draw(control, paint, right))
            {
                for (int x = right.Left; x < right.Right; x++)
                    for (int y = right.Top; y < right.Bottom; y++)
                        if (all.GetPixel(x, y).ToArgb() != part.GetPixel(x, y).ToArgb()) differing++;
            }
            Assert.Equal(0, differing);
        }

        [Fact]
        public void APartialRepaintDrawsTheBarAndTheButtonAsAWholeOne()
        {
            Assert.True(VisualStyles && Application.RenderWithVisualStyles);
            using (PaintedBar bar = new PaintedBar { Size = new Size(200, 24), Maximum = 100, Value = 80 })
            {
                bar.Text = "80%";
                AssertAPartIsDrawnAsInTheWhole(bar, bar.Paint);
            }
            using (PaintedButton button = new PaintedButton { Size = new Size(160, 60), Text = "Printer", Subtext = "TH2" })
            {
                AssertAPartIsDrawnAsInTheWhole(button, button.Paint);
            }
        }
    }
}
