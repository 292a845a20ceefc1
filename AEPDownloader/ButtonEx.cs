/*
 * A button that draws its own themed face and two centred lines of text: Text, and beneath it
 * Subtext in a font one point smaller. Each mouse override records a push-button state and calls
 * Invalidate. The next OnPaint then draws the face in that state, so the look follows hover and
 * press.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace AEPDownloader
{
    public class ButtonEx : Button
    {
        /// <summary>
        /// The state handed to the renderer on every paint; only the four mouse overrides change
        /// it.
        /// </summary>
        private PushButtonState _state;

        public string Subtext { get; set; }

        public ButtonEx()
        {
            _state = PushButtonState.Normal;
            Subtext = string.Empty;
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            // The base paint runs first, and everything after it is drawn over its output.
            base.OnPaint(pevent);

            ButtonRenderer.DrawParentBackground(pevent.Graphics, ClientRectangle, this);
            // The face fills the whole button, even when only a part of it is repainted, and is
            // drawn with an empty caption so that both text lines can be placed by hand below.
            ButtonRenderer.DrawButton(pevent.Graphics, ClientRectangle, "", Font, false, _state);
            // Both objects are created on each paint and disposed at the end of the block; for
            // example, a 9-point Font gives an 8-point subtext font.
            using (Font subtextFont = new Font(Font.FontFamily, Font.Size - 1f, FontStyle.Regular))
            using (SolidBrush foreBrush = new SolidBrush(ForeColor))
            {
                SizeF mainSize = pevent.Graphics.MeasureString(Text, Font);
                SizeF subSize = pevent.Graphics.MeasureString(Subtext, subtextFont);
                PointF center = new System.Drawing.PointF(Width / 2f, Height / 2f);
                // Main text is centred horizontally and raised by half the subtext height, e.g.
                // Height 40, main height 16, subtext height 14 gives y = 20 - 8 - 7 = 5.
                pevent.Graphics.DrawString(Text, Font, foreBrush, new PointF(center.X - mainSize.Width / 2, center.Y - mainSize.Height / 2 - subSize.Height / 2), StringFormat.GenericTypographic);
                if (!string.IsNullOrEmpty(Subtext))
                {
                    // With the same numbers the subtext top is 20 + 8 - 7 + 4 = 25, four pixels
                    // below the main text's bottom at 21.
                    pevent.Graphics.DrawString(Subtext, subtextFont, foreBrush, new PointF(center.X - subSize.Width / 2, center.Y + mainSize.Height / 2 - subSize.Height / 2 + 4), StringFormat.GenericDefault);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Stays Pressed until mouse up sets Normal.
            _state = PushButtonState.Pressed;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            base.OnMouseUp(mevent);

            _state = PushButtonState.Normal;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);

            _state = PushButtonState.Hot;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            _state = PushButtonState.Normal;
            Invalidate();
        }
    }
}
