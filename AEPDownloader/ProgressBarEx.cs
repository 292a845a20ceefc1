/*
 * A progress bar that paints itself when visual styles are on: the themed track, a chunk fill in
 * proportion to Value, and a centred black caption from its own Text. Without visual styles, user
 * painting is never switched on and the drawing in OnPaint is skipped.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AEPDownloader
{
    public class ProgressBarEx : ProgressBar
    {
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        private string _text = string.Empty;

        public String Text
        {
            get { return _text; }
            set
            {
                // Setting the same string again skips Invalidate, so repeated sets cause no
                // repaint.
                if (value != _text)
                {
                    _text = value;
                    Invalidate();
                }
            }
        }

        public ProgressBarEx()
        {
            // UserPaint makes OnPaint draw the control, and the other two styles double-buffer
            // that painting.
            if (Application.RenderWithVisualStyles)
            {
                SetStyle(ControlStyles.UserPaint, true);
                SetStyle(ControlStyles.AllPaintingInWmPaint, true);
                SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (Application.RenderWithVisualStyles)
            {
                // The whole control is drawn, even when only a part of it is repainted; the
                // Graphics clips the drawing to that part.
                ProgressBarRenderer.DrawHorizontalBar(e.Graphics, ClientRectangle);

                // At zero no fill is drawn.
                if (Value > 0)
                {
                    // The filled width is Value/Maximum of the control's width, e.g. 30 of 100
                    // over 200 pixels gives 60.
                    Rectangle fillRect = new Rectangle(ClientRectangle.X, ClientRectangle.Y, (int)Math.Round(((float)Value / Maximum) * ClientRectangle.Width), ClientRectangle.Height);
                    // Shrinks the fill by one pixel on each side so the chunks sit inside the
                    // track border, e.g. 60 by 20 becomes 58 by 18.
                    fillRect.Inflate(-1, -1);
                    ProgressBarRenderer.DrawHorizontalChunks(e.Graphics, fillRect);
                }

                using (Font textFont = new Font(DefaultFont.FontFamily, DefaultFont.Size + 1f, FontStyle.Regular))
                {
                    // The caption is centred from a size measured with a font one point larger
                    // than the default font, then moved three pixels down.
                    SizeF textSize = e.Graphics.MeasureString(this.Text, textFont);
                    e.Graphics.DrawString(this.Text, this.Font, Brushes.Black, new PointF(this.Width / 2f - textSize.Width / 2, this.Height / 2f - textSize.Height / 2 + 3));
                }
            }
        }
    }
}
