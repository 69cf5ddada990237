using System.Drawing;

namespace KVDT.Theme
{
    /// <summary>
    /// Colours and fonts shared by the main window and its controls.
    /// </summary>
    internal static class AppTheme
    {
        // ── Surfaces ───────────────────────────────────────────────────────────

        public static readonly Color FormBackground = Color.FromArgb(243, 246, 250);
        public static readonly Color TopBarBackground = Color.White;
        public static readonly Color TopBarBorder = Color.FromArgb(226, 232, 240);
        public static readonly Color StepperBackground = Color.FromArgb(250, 251, 253);
        public static readonly Color FooterBackground = Color.White;
        public static readonly Color FooterBorder = Color.FromArgb(226, 232, 240);
        public static readonly Color CardBorder = Color.FromArgb(221, 227, 235);

        // ── Accent ─────────────────────────────────────────────────────────────

        public static readonly Color Primary = Color.FromArgb(30, 96, 170);
        public static readonly Color PrimaryHover = Color.FromArgb(22, 76, 138);
        public static readonly Color PrimaryLight = Color.FromArgb(234, 242, 251);
        public static readonly Color PrimaryDisabled = Color.FromArgb(160, 184, 214);

        // ── Text ───────────────────────────────────────────────────────────────

        public static readonly Color TextPrimary = Color.FromArgb(30, 41, 59);
        public static readonly Color TextSecondary = Color.FromArgb(71, 85, 105);
        public static readonly Color TextMuted = Color.FromArgb(120, 132, 150);

        // ── Secondary buttons ──────────────────────────────────────────────────

        public static readonly Color BtnSecFore = Color.FromArgb(51, 65, 85);
        public static readonly Color BtnSecBack = Color.White;
        public static readonly Color BtnSecBorder = Color.FromArgb(203, 213, 225);

        // ── Grid ───────────────────────────────────────────────────────────────

        public static readonly Color GridLine = Color.FromArgb(232, 236, 242);
        public static readonly Color GridHeaderBack = Color.FromArgb(245, 247, 250);
        public static readonly Color GridHeaderFore = Color.FromArgb(71, 85, 105);
        public static readonly Color GridAlternateRow = Color.FromArgb(250, 251, 253);
        public static readonly Color GridSelectionBack = Color.FromArgb(219, 234, 254);
        public static readonly Color GridSelectionFore = Color.FromArgb(30, 41, 59);

        // ── Stepper ────────────────────────────────────────────────────────────

        public static readonly Color StepActive = Primary;
        public static readonly Color StepInactive = Color.FromArgb(203, 213, 225);
        public static readonly Color StepLine = Color.FromArgb(215, 222, 232);

        // ── Fonts ──────────────────────────────────────────────────────────────

        public static readonly Font FontNormal = new Font("Segoe UI", 9.75f);
        public static readonly Font FontSmall = new Font("Segoe UI", 9f);
        public static readonly Font FontSmallBold = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font FontTopBarTitle = new Font("Segoe UI", 14f, FontStyle.Bold);
        public static readonly Font FontTopBarSub = new Font("Segoe UI", 9f);
        public static readonly Font FontCardTitle = new Font("Segoe UI", 14f, FontStyle.Bold);
        public static readonly Font FontDescription = new Font("Segoe UI", 9.75f);
        public static readonly Font FontFooter = new Font("Segoe UI", 9f);
        public static readonly Font FontBtnPrimary = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        public static readonly Font FontGrid = new Font("Segoe UI", 9.5f);
        public static readonly Font FontGridHeader = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font FontStepLabel = new Font("Segoe UI", 9f);
        public static readonly Font FontStepLabelBold = new Font("Segoe UI", 9f, FontStyle.Bold);
    }
}
