using System.Drawing;
using System.Windows.Forms;

namespace KVDT.Controls
{
    /// <summary>
    /// Panel with a 1px line of the given colour along its top edge.
    /// </summary>
    internal sealed class TopBorderedPanel : Panel
    {
        private readonly Color _borderColor;

        public TopBorderedPanel(Color borderColor)
        {
            _borderColor = borderColor;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen p = new Pen(_borderColor, 1f))
                e.Graphics.DrawLine(p, 0, 0, Width, 0);
        }
    }
}
