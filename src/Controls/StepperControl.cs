/*
 * Paints a horizontal row of steps as numbered circles joined by lines, with each label centred
 * beneath its circle. The control splits its width evenly among the labels and repaints whenever
 * ActiveStep changes or the control is resized. Steps before the active index count as completed
 * and show a checkmark, and the line leading out of each completed step takes the active colour.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using KVDT.Theme;

namespace KVDT.Controls
{
    /// <summary>
    /// Horizontal step indicator: numbered circles connected by a line.
    /// Active and completed steps get the active colour; completed steps get a checkmark.
    /// </summary>
    internal sealed class StepperControl : Control
    {
        private string[] _labels;
        private int _activeStep;

        public int ActiveStep
        {
            get => _activeStep;
            // Invalidate queues a repaint so the new index shows at once; there is no range check,
            // so a value past the last step marks every step completed.
            set { _activeStep = value; Invalidate(); }
        }

        public StepperControl(string[] labels, int activeStep = 0)
        {
            // A null array becomes an empty one, so OnPaint returns without drawing anything.
            _labels = labels ?? new string[0];
            _activeStep = activeStep;

            // Double buffering with all painting done in WM_PAINT avoids flicker; ResizeRedraw is
            // needed because the step spacing depends on the width.
            SetStyle(ControlStyles.UserPaint
                   | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            MinimumSize = new Size(300, 64);
        }

        /// <summary>
        /// Fills with the parent's BackColor to stand in for the transparent background; with no
        /// parent, nothing is filled.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Fill background with the parent's colour.
            if (Parent != null)
            {
                using (SolidBrush b = new SolidBrush(Parent.BackColor))
                    e.Graphics.FillRectangle(b, ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode     = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.PixelOffsetMode   = PixelOffsetMode.HighQuality;

            int n = _labels.Length;
            if (n == 0) return;

            // Integer division, so with Width 301 and 3 labels each zone is 100 pixels wide and
            // the last pixel column stays unused.
            int stepW = Width / n;           // width of each step zone
            int circleY = 21;                // vertical center of circles
            // Labels start 7 pixels below the circle's bottom edge (radius 15), which puts them at
            // y 43.
            int labelTop = circleY + 15 + 7;

            // ---- Draw connector lines --------------------------------
            for (int i = 0; i < n - 1; i++)
            {
                // Each line is trimmed by the radius of 15 plus a 2-pixel gap at both ends; with
                // stepW 100, the first line runs from x 67 to x 133.
                int x1 = i * stepW + stepW / 2 + 15 + 2;
                int x2 = (i + 1) * stepW + stepW / 2 - 15 - 2;
                int y  = circleY;
                // Connector i takes the active colour exactly when step i is completed.
                Color lineCol = (i < _activeStep) ? AppTheme.StepActive : AppTheme.StepLine;
                using (Pen p = new Pen(lineCol, 2))
                    g.DrawLine(p, x1, y, x2, y);
            }

            // ---- Draw circles + labels --------------------------------
            for (int i = 0; i < n; i++)
            {
                int cx = i * stepW + stepW / 2;
                const int r = 15;
                var circleRect = new Rectangle(cx - r, circleY - r, r * 2, r * 2);
                bool isActive    = (i == _activeStep);
                bool isCompleted = (i < _activeStep);

                Color circleCol = isActive ? AppTheme.StepActive
                                : isCompleted ? AppTheme.StepActive
                                : AppTheme.StepInactive;

                using (SolidBrush fill = new SolidBrush(circleCol))
                    g.FillEllipse(fill, circleRect);

                // Number or checkmark
                string num = isCompleted ? "✓" : (i + 1).ToString();
                // A font and brushes are created and disposed for every circle on every paint.
                using (Font numFont = new Font("Segoe UI", isCompleted ? 9f : 8.5f, FontStyle.Bold))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (SolidBrush tb = new SolidBrush(Color.White))
                    g.DrawString(num, numFont, tb, circleRect, sf);

                // Label text
                Color labelCol = isActive ? AppTheme.TextPrimary : AppTheme.TextMuted;
                // Theme fonts are shared objects, so they are not disposed here.
                Font labelFont = isActive ? AppTheme.FontStepLabelBold : AppTheme.FontStepLabel;
                // The label box is the step's zone minus 4 pixels on each side, running from
                // labelTop to the bottom of the control.
                float labelW   = stepW - 8f;
                var labelRect  = new RectangleF(cx - stepW / 2f + 4f, labelTop, labelW, Height - labelTop);

                using (StringFormat sf = new StringFormat
                {
                    Alignment     = StringAlignment.Center,
                    LineAlignment = StringAlignment.Near,
                    Trimming      = StringTrimming.None
                })
                using (SolidBrush tb = new SolidBrush(labelCol))
                    g.DrawString(_labels[i], labelFont, tb, labelRect, sf);
            }
        }
    }
}
