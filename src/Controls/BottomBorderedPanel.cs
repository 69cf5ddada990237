using System.Drawing;
using System.Windows.Forms;

namespace KVDT.Controls
{
    /// <summary>
    /// Panel with a 1px line of the given colour along its bottom edge.
    /// </summary>
    internal sealed class BottomBorderedPanel : Panel
    {
        private readonly Color _borderColor;

        public BottomBorderedPanel(Color borderColor)
        {
            _borderColor = borderColor;
            // Redraws on resize so the line follows the bottom edge.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen p = new Pen(_borderColor, 1f))
                e.Graphics.DrawLine(p, 0, Height - 1, Width, Height - 1);
        }
    }
}
