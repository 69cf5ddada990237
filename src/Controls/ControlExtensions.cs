using System.Windows.Forms;

namespace KVDT.Controls
{
    /// <summary>
    /// Extension methods for controls.
    /// </summary>
    internal static class ControlExtensions
    {
        // One tooltip component serves every control; setting a text again replaces the old one.
        private static readonly System.Windows.Forms.ToolTip _sharedToolTip =
            new System.Windows.Forms.ToolTip { ShowAlways = true };

        /// <summary>
        /// Shows the text as a tooltip while the pointer is over the control.
        /// </summary>
        public static void ToolTip(this Control control, string text)
        {
            _sharedToolTip.SetToolTip(control, text);
        }
    }
}
