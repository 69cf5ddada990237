/*
 * Runs a three-step Windows Forms wizard. First the user picks a .con file found by a recursive
 * folder search, then that file is pseudonymized into a fixed output folder under the user's
 * Documents, and finally it is zipped and handed to a mail dialog. The constructor builds docked
 * bands (top bar, stepper strip, footer) and a fill panel holding one rounded card. The card
 * carries three step panels stacked at the same spot, and GoToStep shows one of them, retitles the
 * card and sets the footer buttons. Shared fields carry data between steps: a grid selection sets
 * _selectedFile, a successful pseudonymization sets _pseudonymizedFilePath, and the mail step
 * reads both. The search and the pseudonymization run on pool threads; the search pushes each grid
 * and status update back through Invoke, while the pseudonymization returns one result that the UI
 * thread applies after its await.
 */
using KVDT.Controls;
using KVDT.Services;
using KVDT.Theme;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace KVDT
{
    public sealed class MainForm : Form
    {
        // ── Constants ──────────────────────────────────────────────────────────

        private const int LogoSize = 40;
        /// <summary>
        /// Gap in pixels between the content panel's edges and the card; PositionCard subtracts it
        /// twice from each dimension and uses it as the card's left offset.
        /// </summary>
        private const int CardMargin = 24;

        /// <summary>
        /// Fixed folder under the user's Documents folder. Pseudonymized output is written here,
        /// the footer label shows it, and BtnOpen_Click creates it on demand before opening it in
        /// Explorer.
        /// </summary>
        private readonly string _outputFolder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Tornerix", "Ausgabe");

        // ── State ──────────────────────────────────────────────────────────────

        private int _currentStep = 0;
        /// <summary>
        /// Set by Grid_SelectionChanged from the selected row's Tag and kept when the selection
        /// becomes empty. Step 2 uses its FullPath as the pseudonymization input, and the mail step
        /// uses its QuarterText in the subject.
        /// </summary>
        private ConFileItem _selectedFile;
        /// <summary>
        /// Output path of the last successful pseudonymization. It is null until then and is set
        /// back to null when the wizard wraps from the last step to step 0, so the mail step has
        /// nothing to send until a new run succeeds.
        /// </summary>
        private string _pseudonymizedFilePath;
        /// <summary>
        /// Re-entry guard for BtnPseudo_Click: it is true from the start of a run until its task
        /// has finished, so a second click during the await returns at once.
        /// </summary>
        private bool _isWorking;
        /// <summary>
        /// Non-null only while a search is running: BtnSearch_Click creates it and disposes and
        /// nulls it in its finally block, and the cancel button only signals it.
        /// </summary>
        private CancellationTokenSource _searchCancellation;

        // ── Top bar ────────────────────────────────────────────────────────────

        private Panel _topBar;

        // ── Stepper strip ──────────────────────────────────────────────────────

        private Panel _stepperStrip;
        /// <summary>
        /// Draws the three step captions; GoToStep keeps its ActiveStep equal to _currentStep.
        /// </summary>
        private StepperControl _stepper;

        // ── Content + Footer ───────────────────────────────────────────────────

        private Panel _contentPanel;
        /// <summary>
        /// Rounded container whose bounds are set by PositionCard; it holds the title, the
        /// description and all three step panels.
        /// </summary>
        private RoundedCardPanel _card;
        private Panel _footer;

        // ── Card shell controls ────────────────────────────────────────────────

        private Image _logoImage;
        /// <summary>
        /// Title and description text is replaced by GoToStep on every step change.
        /// </summary>
        private Label _lblCardTitle;
        private Label _lblCardDesc;

        // ── Step 1 ─────────────────────────────────────────────────────────────

        private Panel _panelStep1;
        /// <summary>
        /// Starts the folder search; it is disabled while a search runs and re-enabled in the
        /// search's finally block.
        /// </summary>
        private Button _btnSearch;
        /// <summary>
        /// Hidden except while a search runs; it is also disabled after one click so cancellation
        /// is requested only once.
        /// </summary>
        private Button _btnCancelSearch;
        private Label _lblStatus;
        /// <summary>
        /// Each row carries its ConFileItem in Tag; the current selection drives _selectedFile and
        /// whether Next is enabled on step 0.
        /// </summary>
        private DataGridView _grid;

        // ── Step 2 ─────────────────────────────────────────────────────────────

        private Panel _panelStep2;
        /// <summary>
        /// Shows the full path of the chosen input file inside the step 2 info box.
        /// </summary>
        private Label _lblSelFile;
        private Button _btnPseudo;
        private Label _lblPseudoStatus;
        /// <summary>
        /// Shown only after a successful pseudonymization; it opens the output folder.
        /// </summary>
        private Button _btnOpenOutput;

        // ── Step 3 ─────────────────────────────────────────────────────────────

        private Panel _panelStep3;
        /// <summary>
        /// Shows only the file name of the pseudonymized output; its tooltip carries the full path.
        /// </summary>
        private Label _lblStep3File;
        private Button _btnSendMail;
        private Label _lblMailStatus;

        // ── Footer ─────────────────────────────────────────────────────────────

        private Label _lblOutputFolder;
        /// <summary>
        /// Opens the output folder in Explorer, creating it first if needed.
        /// </summary>
        private Button _btnOpen;
        /// <summary>
        /// Back is disabled on step 0 and enabled on the other two steps.
        /// </summary>
        private Button _btnBack;
        /// <summary>
        /// Next is relabeled on each step, and its enabled state and colour are always changed
        /// together through SetNextEnabled.
        /// </summary>
        private Button _btnNext;

        // ══════════════════════════════════════════════════════════════════════
        // Constructor
        // ══════════════════════════════════════════════════════════════════════

        public MainForm()
        {
            // Layout is suspended while every band and control is created, so docking is computed
            // once afterwards instead of after each Add.
            SuspendLayout();
            BuildForm();
            // The stepper strip is added before the top bar. Docked controls are laid out starting
            // from the last one added, so the top bar takes the very top edge and the strip docks
            // directly beneath it.
            BuildStepperStrip();
            BuildTopBar();
            BuildFooter();
            // Docking runs in reverse order of adding, so the Fill panel is brought to the front
            // in BuildContent: docked last, it takes only the space the bands leave over.
            BuildContent();       // fills the remaining space between strip and footer
            // ResumeLayout(false) skips the immediate pass; PerformLayout then docks all bands at
            // once, so the content panel has its final client size before PositionCard reads it.
            ResumeLayout(false);
            PerformLayout();
            // Gives the card a size before the form is shown. The Load handler and the content
            // panel's Resize handler repeat this whenever the space changes.
            PositionCard();
        }

        // ══════════════════════════════════════════════════════════════════════
        // Build
        // ══════════════════════════════════════════════════════════════════════

        private void BuildForm()
        {
            // An empty caption leaves the title bar blank; the top bar shows the titles instead.
            Text = "";
            Size = new Size(860, 640);
            // Lower bound for user resizing; the step panels place their controls at fixed offsets
            // and rely on at least this much space.
            MinimumSize = new Size(720, 520);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = AppTheme.FormBackground;
            Font = AppTheme.FontNormal;
            FormBorderStyle = FormBorderStyle.Sizable;
        }

        // ── Top bar (compact – logo + titles + actions only) ──────────────────

        private void BuildTopBar()
        {
            // Docked to the top with a fixed height of 64 px; the constructor argument is the
            // theme's top-bar border colour.
            _topBar = new BottomBorderedPanel(AppTheme.TopBarBorder)
            {
                Dock = DockStyle.Top,
                Height = 64,
                BackColor = AppTheme.TopBarBackground
            };

            // Logo – uses Tornerix_03_no_bg.png if present, otherwise a generated placeholder
            Control logo;
            // A missing or unreadable logo image is not fatal: any exception leaves _logoImage
            // null, and the drawn placeholder below is used instead.
            try
            {
                // A relative path resolves against the process's current working directory, which
                // need not be the folder the executable lives in.
                string logoPath = "Tornerix_03_no_bg.png";
                if (File.Exists(logoPath))
                {
                    _logoImage = Image.FromFile(logoPath);
                }
            }
            catch { _logoImage = null; }

            // The loaded image, when there is one, is shown as is; otherwise a panel paints a
            // generated badge of the same height band.
            if (_logoImage != null)
            {
                // The picture box stretches the image to 100×50 at (20, 12), regardless of the
                // image's own aspect ratio.
                logo = new PictureBox
                {
                    Image = _logoImage,
                    SizeMode = PictureBoxSizeMode.StretchImage,
                    Width = 100,
                    Height = 50,
                    Location = new Point(20, 12),
                    BackColor = Color.Transparent
                };
                // The form disposes the loaded image when it closes; the picture box only displays
                // it and holds no separate copy.
                FormClosed += (_, __) => _logoImage?.Dispose();
            }
            else
            {
                // Placeholder square of LogoSize pixels (40×40) at the same position the picture
                // box would use.
                Panel logoPanel = new Panel { Width = LogoSize, Height = LogoSize, Location = new Point(20, 12), BackColor = Color.Transparent };
                // Redrawn on every paint: a filled circle in the primary colour with a centred
                // white letter. The ellipse uses LogoSize - 1 so its right and bottom edges stay
                // inside the 40 px panel.
                logoPanel.Paint += (s, e) =>
                {
                    Graphics g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (SolidBrush b = new SolidBrush(AppTheme.Primary))
                        g.FillEllipse(b, 0, 0, LogoSize - 1, LogoSize - 1);
                    // The font, string format and brush are created and disposed on each paint, so
                    // the handler holds no GDI objects between paints.
                    using (Font f = new Font("Segoe UI", 17f, FontStyle.Bold))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    using (SolidBrush tb = new SolidBrush(Color.White))
                        g.DrawString("L", f, tb, new RectangleF(0, 0, LogoSize, LogoSize), sf);
                };
                logo = logoPanel;
            }

            // Titles
            Label lblTitle = MakeLabel("TORNERIX", AppTheme.FontTopBarTitle, AppTheme.TextPrimary, new Point(70, 14));
            Label lblSub =
                MakeLabel("Unternehmensberatung für Ärzte", AppTheme.FontTopBarSub, AppTheme.TextSecondary, new Point(71, 37));

            // Right-side action buttons (Hilfe / Schließen)
            Panel rightPanel = new Panel { Dock = DockStyle.Right, Width = 200, BackColor = Color.Transparent };
            // Help shows a fixed message box that lists the three wizard steps.
            Button btnHelp = MakeSecBtn("Hilfe", new Point(10, 17), 80);
            btnHelp.Click += (_, __) => MessageBox.Show(
                "KVDT Abrechnung – Tornerix Unternehmensberatung für Ärzte.\n\n" +
                "Dieser Assistent unterstützt Sie bei der KVDT-Quartalsabrechnung:\n" +
                "1. Quartalsdatei auswählen\n" +
                "2. Pseudonymisieren\n" +
                "3. Versenden",
                "Hilfe", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Closing the form ends the wizard; any running search or pseudonymization task is not
            // awaited here.
            Button btnClose = MakeSecBtn("Schließen", new Point(100, 17), 90);
            btnClose.Click += (_, __) => Close();
            rightPanel.Controls.Add(btnHelp);
            rightPanel.Controls.Add(btnClose);

            // The right panel docks to the right edge, while the logo and the labels use absolute
            // positions from the left.
            _topBar.Controls.Add(rightPanel);
            _topBar.Controls.Add(logo);
            _topBar.Controls.Add(lblTitle);
            _topBar.Controls.Add(lblSub);

            Controls.Add(_topBar);
        }

        // ── Stepper strip (separate band, below top bar) ──────────────────────

        private void BuildStepperStrip()
        {
            // A 76 px band whose 40 px side padding insets the stepper, which fills the rest of
            // the band.
            _stepperStrip = new BottomBorderedPanel(AppTheme.TopBarBorder)
            {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = AppTheme.StepperBackground,
                Padding = new Padding(40, 10, 40, 6)
            };

            // Created with step 0 active; GoToStep later moves the highlight by setting
            // ActiveStep.
            _stepper = new StepperControl(
                new[] { "Quartal wählen", "Pseudonymisieren", "Per E-Mail senden" },
                0)
            {
                Dock = DockStyle.Fill
            };

            _stepperStrip.Controls.Add(_stepper);
            Controls.Add(_stepperStrip);
        }

        // ── Footer ─────────────────────────────────────────────────────────────

        private void BuildFooter()
        {
            // Docked to the bottom with a fixed height of 56 px; the left group shows the output
            // folder, and the right group holds Back and Next.
            _footer = new TopBorderedPanel(AppTheme.FooterBorder)
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = AppTheme.FooterBackground,
                Padding = new Padding(24, 0, 24, 0)
            };

            // Bottom-left: output folder label + Öffnen button
            Panel leftPanel = new Panel { Dock = DockStyle.Left, Width = 500, BackColor = Color.Transparent };
            // The label shows the output folder shortened to 55 characters. For example, an
            // 80-character path becomes its first 25 characters, an ellipsis and its last 25
            // characters, 51 characters in all.
            _lblOutputFolder = new Label
            {
                AutoSize = false,
                Width = 380,
                Height = 18,
                Location = new Point(0, 20),
                Font = AppTheme.FontFooter,
                ForeColor = AppTheme.TextSecondary,
                BackColor = Color.Transparent,
                Text = "Ausgabeordner: " + ShortenPath(_outputFolder, 55),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _lblOutputFolder.ToolTip(_outputFolder);   // custom tooltip – shows full path on hover
            // Placed just right of the 380 px label inside the 500 px left panel; the height is
            // raised to 30 px after creation.
            _btnOpen = MakeSecBtn("Öffnen", new Point(385, 13), 72);
            _btnOpen.Height = 30;
            _btnOpen.Click += BtnOpen_Click;
            leftPanel.Controls.Add(_lblOutputFolder);
            leftPanel.Controls.Add(_btnOpen);

            // Bottom-right: Zurück / Weiter
            Panel rightPanel = new Panel { Dock = DockStyle.Right, Width = 230, BackColor = Color.Transparent };
            // Back starts disabled with the muted look, matching what GoToStep sets for step 0.
            _btnBack = MakeSecBtn("← Zurück", new Point(10, 12), 100);
            _btnBack.Height = 32;
            _btnBack.Enabled = false;
            SetDisabledLook(_btnBack);
            _btnBack.Click += BtnBack_Click;

            // Next starts disabled with the disabled primary colour until a grid row is selected.
            _btnNext = new Button
            {
                Text = "Weiter →",
                Location = new Point(120, 12),
                Width = 100, Height = 32,
                FlatStyle = FlatStyle.Flat,
                Font = AppTheme.FontBtnPrimary,
                ForeColor = Color.White,
                BackColor = AppTheme.PrimaryDisabled,
                Cursor = Cursors.Hand,
                Enabled = false
            };
            // The flat button has no border; only the hover colour changes on mouse-over.
            _btnNext.FlatAppearance.BorderSize = 0;
            _btnNext.FlatAppearance.MouseOverBackColor = AppTheme.PrimaryHover;
            _btnNext.Click += BtnNext_Click;

            rightPanel.Controls.Add(_btnBack);
            rightPanel.Controls.Add(_btnNext);
            // The right panel is added before the left one; each docks to its own edge, so the two
            // never overlap while the footer is at least 730 px wide.
            _footer.Controls.Add(rightPanel);
            _footer.Controls.Add(leftPanel);

            Controls.Add(_footer);
        }

        // ── Content area ───────────────────────────────────────────────────────

        private void BuildContent()
        {
            // Fill-docked panel that receives whatever space the three bands leave, and hosts the
            // card.
            _contentPanel = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.FormBackground };

            // Card – centered between stepper strip and footer.
            // Bottom 8px extra overlap (intentional).
            _card = new RoundedCardPanel
            {
                // Location and Size are assigned in PositionCard()
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // The card shell is built first because it hooks the card's Resize handler that lays
            // out the step panels. The layout methods return early while a step panel is still
            // null.
            BuildCardShell();
            BuildStep1Panel();
            BuildStep2Panel();
            BuildStep3Panel();

            // All three step panels share one location inside the card; only one is visible at a
            // time.
            _card.Controls.Add(_lblCardTitle);
            _card.Controls.Add(_lblCardDesc);
            _card.Controls.Add(_panelStep1);
            _card.Controls.Add(_panelStep2);
            _card.Controls.Add(_panelStep3);

            // The content panel is brought to the front after adding, which makes it the last
            // control docked, so Fill only gets the leftover space.
            _contentPanel.Controls.Add(_card);
            Controls.Add(_contentPanel);
            _contentPanel.BringToFront();

            // Reposition the card on resize and once on first layout pass
            _contentPanel.Resize += (_, __) => PositionCard();
            Load += (_, __) => PositionCard();
        }

        /// <summary>
        /// Derives the card's bounds from the content panel. For a 812×500 client area the card
        /// becomes 764×460 at (24, 20), leaving 24 px at each side and 20 px above and below.
        /// </summary>
        private void PositionCard()
        {
            int width = _contentPanel.ClientSize.Width - CardMargin * 2;
            // +8: intentional overlap with the footer
            int height = _contentPanel.ClientSize.Height - CardMargin * 2 + 8;

            // Skips the update while the panel is too small or not yet laid out, so the card never
            // gets a zero or negative size.
            if (width <= 0 || height <= 0) return;
            // The top offset is 4 px less than the side margin, so the card sits slightly higher
            // than it is inset from the sides.
            _card.Location = new Point(CardMargin, CardMargin - 4);
            _card.Size = new Size(width, height);
        }

        /// <summary>
        /// Creates the title and description labels and hooks the card's Resize handler that drives
        /// all three step layouts.
        /// </summary>
        private void BuildCardShell()
        {
            // The stepper is rendered in its own strip, so the card only needs
            // its title + description. The step panels are sized by the layout methods below.

            _lblCardTitle = new Label
            {
                Font = AppTheme.FontCardTitle,
                ForeColor = AppTheme.TextPrimary,
                AutoSize = true,
                Location = new Point(30, 26),
                BackColor = Color.White,
                Text = "Quartalsdatei suchen"
            };

            // The description label has a fixed 38 px height; its width is set in the card's
            // Resize handler.
            _lblCardDesc = new Label
            {
                Font = AppTheme.FontDescription,
                ForeColor = AppTheme.TextSecondary,
                Location = new Point(30, 58),
                AutoSize = false,
                Height = 38,
                BackColor = Color.White,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Text = "Wählen Sie ein Laufwerk oder Verzeichnis aus. Die Suche erfolgt rekursiv nach allen .con-Dateien."
            };

            // Runs whenever PositionCard resizes the card. The description keeps 30 px margins on
            // both sides, and every step panel is refitted whether or not it is visible, so a
            // later step switch finds it already sized.
            _card.Resize += (_, __) =>
            {
                // Subtracts 60 px for the two 30 px margins; the width is left unchanged while the
                // card is narrower than that.
                int w = _card.ClientSize.Width - 60;
                if (w > 0) _lblCardDesc.Width = w;
                LayoutStep1();
                LayoutStep2();
                LayoutStep3();
            };
        }

        // ── Step 1: File Selection ─────────────────────────────────────────────

        private void BuildStep1Panel()
        {
            // Step 1 starts 106 px down the card, below the title and description, and is the only
            // step panel that starts out visible.
            _panelStep1 = new Panel
            {
                Location = new Point(0, 106),
                BackColor = Color.White,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            // Left-aligned text with 30 px of left padding leaves room for the folder icon that
            // PaintFolderIcon draws at x = 10.
            _btnSearch = new Button
            {
                Text = "Quartalsdatei suchen",
                Location = new Point(30, 20),
                Width = 220, Height = 34,
                FlatStyle = FlatStyle.Flat,
                Font = AppTheme.FontBtnPrimary,
                ForeColor = Color.White,
                BackColor = AppTheme.Primary,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(30, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            _btnSearch.FlatAppearance.BorderSize = 0;
            _btnSearch.FlatAppearance.MouseOverBackColor = AppTheme.PrimaryHover;
            _btnSearch.Paint += PaintFolderIcon;
            _btnSearch.Click += BtnSearch_Click;

            // Hidden until a search starts; BtnSearch_Click shows it and enables it, and its
            // finally block hides it again.
            _btnCancelSearch = new Button
            {
                Text = "Abbrechen / Stoppen",
                Location = new Point(260, 20),
                Width = 150, Height = 34,
                FlatStyle = FlatStyle.Flat,
                Font = AppTheme.FontSmall,
                ForeColor = AppTheme.BtnSecFore,
                BackColor = AppTheme.BtnSecBack,
                Cursor = Cursors.Hand,
                Visible = false
            };
            _btnCancelSearch.FlatAppearance.BorderSize = 1;
            _btnCancelSearch.FlatAppearance.BorderColor = AppTheme.BtnSecBorder;
            _btnCancelSearch.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 240, 246);
            _btnCancelSearch.Click += BtnCancelSearch_Click;

            // The status label sizes itself; search progress writes two lines into it, and the
            // final result writes one.
            _lblStatus = new Label
            {
                Text = "",
                Font = AppTheme.FontSmall,
                ForeColor = AppTheme.TextMuted,
                AutoSize = true,
                Location = new Point(30, 58),
                BackColor = Color.White
            };

            // The grid's final size and top are set in LayoutStep1, which places it under the
            // status label.
            _grid = BuildGrid();

            _panelStep1.Controls.Add(_btnSearch);
            _panelStep1.Controls.Add(_btnCancelSearch);
            _panelStep1.Controls.Add(_lblStatus);
            _panelStep1.Controls.Add(_grid);
        }

        /// <summary>
        /// Fits the step 1 panel to the card below the 106 px header and stretches the grid under
        /// the status label. For a 460 px card the panel is 354 px tall; with a 15 px status label
        /// at y 58 the grid starts at 79 and is 263 px tall. The 100 px and 60 px minimums keep the
        /// grid visible on small cards.
        /// </summary>
        private void LayoutStep1()
        {
            // Guards the first card Resize, which can arrive before the step panel exists or while
            // the card has no height yet.
            if (_panelStep1 == null) return;
            if (_card.ClientSize.Height <= 0) return;

            int cardH = _card.ClientSize.Height;
            int cardW = _card.ClientSize.Width;

            _panelStep1.Size = new Size(cardW, cardH - 106);

            // Grid occupies the remaining space below the status label
            int gridTop = _lblStatus.Top + _lblStatus.Height + 6;
            // The grid's top follows the status label's height at the moment this runs, which
            // depends on how many lines the label then shows.
            _grid.Left = 30;
            _grid.Width = Math.Max(100, _panelStep1.Width - 60);
            _grid.Height = Math.Max(60, _panelStep1.Height - gridTop - 12);
            _grid.Top = gridTop;
        }

        /// <summary>
        /// Builds the read-only, single-row-select results grid with four text columns. The path
        /// column fills the width left over by the three fixed-width columns. Header clicks never
        /// sort, so the order AddFileToGrid creates is the order shown.
        /// </summary>
        private DataGridView BuildGrid()
        {
            DataGridView g = new DataGridView
            {
                Location = new Point(30, 68),
                Font = AppTheme.FontGrid,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = AppTheme.GridLine,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 36,
                RowTemplate = { Height = 28 },
                EnableHeadersVisualStyles = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            // Alternating rows use their own background, but both row styles share one selection
            // colour, so a selected row looks the same on any line.
            g.DefaultCellStyle.BackColor = Color.White;
            g.DefaultCellStyle.ForeColor = AppTheme.TextPrimary;
            g.DefaultCellStyle.SelectionBackColor = AppTheme.GridSelectionBack;
            g.DefaultCellStyle.SelectionForeColor = AppTheme.GridSelectionFore;
            g.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            g.DefaultCellStyle.Font = AppTheme.FontGrid;

            g.AlternatingRowsDefaultCellStyle.BackColor = AppTheme.GridAlternateRow;
            g.AlternatingRowsDefaultCellStyle.SelectionBackColor = AppTheme.GridSelectionBack;

            // EnableHeadersVisualStyles is false, so these header styles take effect instead of
            // the system theme.
            g.ColumnHeadersDefaultCellStyle.BackColor = AppTheme.GridHeaderBack;
            g.ColumnHeadersDefaultCellStyle.ForeColor = AppTheme.GridHeaderFore;
            g.ColumnHeadersDefaultCellStyle.Font = AppTheme.FontGridHeader;
            g.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 6, 4, 6);
            // Header selection colour equals the header background, so the header does not change
            // colour when selected.
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = AppTheme.GridHeaderBack;

            // The column order must match the argument order of CreateCells in AddFileToGrid:
            // quarter, file name, directory, date.
            g.Columns.Add(Col("ColQuartal", "Quartal", 90, DataGridViewContentAlignment.MiddleLeft));
            g.Columns.Add(Col("ColDateiname", "Dateiname", 200, DataGridViewContentAlignment.MiddleLeft));
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ColPfad",
                HeaderText = "Pfad",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            g.Columns.Add(Col("ColGeaendert", "Geändert", 90, DataGridViewContentAlignment.MiddleCenter));

            // Selection changes update _selectedFile and the Next button.
            g.SelectionChanged += Grid_SelectionChanged;
            return g;
        }

        /// <summary>
        /// Builds a read-only, unsortable text column with a fixed width and cell alignment; the
        /// alignment defaults to middle-left.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(
            string name, string header, int width,
            DataGridViewContentAlignment alignment = DataGridViewContentAlignment.MiddleLeft)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            c.DefaultCellStyle.Alignment = alignment;
            return c;
        }

        // ── Step 2: Pseudonymization ───────────────────────────────────────────

        private void BuildStep2Panel()
        {
            // Starts hidden; GoToStep shows it on step 1.
            _panelStep2 = new Panel
            {
                Location = new Point(0, 106),
                BackColor = Color.White,
                Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            // Selected file info box (relative positions; widths assigned in LayoutStep2)
            Panel infoBox = new Panel
            {
                Location = new Point(30, 20),
                Height = 52,
                BackColor = AppTheme.PrimaryLight,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // The border is drawn one pixel inside the panel (Width - 1, Height - 1), so the right
            // and bottom edges stay visible.
            infoBox.Paint += (s, e) =>
            {
                using (Pen p = new Pen(AppTheme.Primary, 1f))
                    e.Graphics.DrawRectangle(p, 0, 0, infoBox.Width - 1, infoBox.Height - 1);
            };

            // Transparent back colour lets the light-tinted info box show through behind the
            // caption.
            Label lblLabel = MakeLabel("Ausgewählte Datei:", AppTheme.FontSmallBold, AppTheme.TextPrimary,
                new Point(12, 8));
            lblLabel.BackColor = Color.Transparent;

            // Width is set in LayoutStep2 from the info box width minus 24 px, matching the 12 px
            // inset on each side.
            _lblSelFile = new Label
            {
                Location = new Point(12, 26),
                AutoSize = false, Height = 18,
                Font = AppTheme.FontSmall,
                ForeColor = AppTheme.TextSecondary,
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            infoBox.Controls.Add(lblLabel);
            infoBox.Controls.Add(_lblSelFile);

            // "Jetzt pseudonymisieren" button
            _btnPseudo = new Button
            {
                Text = "  Jetzt pseudonymisieren",
                Location = new Point(30, 90),
                Width = 220, Height = 36,
                FlatStyle = FlatStyle.Flat,
                Font = AppTheme.FontBtnPrimary,
                ForeColor = Color.White,
                BackColor = AppTheme.Primary,
                Cursor = Cursors.Hand
            };
            // Flat button with no border; enabling and disabling also switch its back colour
            // between primary and disabled.
            _btnPseudo.FlatAppearance.BorderSize = 0;
            _btnPseudo.FlatAppearance.MouseOverBackColor = AppTheme.PrimaryHover;
            // Runs the pseudonymization asynchronously; the button is disabled while it runs.
            _btnPseudo.Click += BtnPseudo_Click;

            // Status / result label
            _lblPseudoStatus = new Label
            {
                Location = new Point(30, 180),
                AutoSize = false, Height = 60,
                Font = AppTheme.FontNormal,
                ForeColor = AppTheme.TextMuted,
                BackColor = Color.White,
                Text = "",
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // "Ausgabe öffnen" button
            _btnOpenOutput = new Button
            {
                Text = "Ausgabe öffnen",
                Location = new Point(30, 248),
                Width = 160, Height = 32,
                FlatStyle = FlatStyle.Flat,
                Font = AppTheme.FontSmall,
                ForeColor = AppTheme.Primary,
                BackColor = AppTheme.PrimaryLight,
                Cursor = Cursors.Hand,
                Visible = false
            };
            // Uses the same handler as the footer's open button, so it opens the whole output
            // folder rather than the single file.
            _btnOpenOutput.FlatAppearance.BorderColor = AppTheme.Primary;
            _btnOpenOutput.FlatAppearance.BorderSize = 1;
            _btnOpenOutput.Click += BtnOpen_Click;

            // Hint box at the bottom
            Panel hintPanel = new Panel
            {
                Location = new Point(30, 298),
                Height = 120,
                BackColor = Color.FromArgb(248, 250, 252),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // Same one-pixel inset border as the info box, in the card border colour.
            hintPanel.Paint += (s, e) =>
            {
                using (Pen p = new Pen(AppTheme.CardBorder, 1f))
                    e.Graphics.DrawRectangle(p, 0, 0, hintPanel.Width - 1, hintPanel.Height - 1);
            };

            // Static text used only as the label's content.
            string hintText =
                "Pseudonymisiert werden:  Name, Vorname, Geburtsdatum*, Straße, Hausnummer,\n" +
                "Versichertennummer\n\n" +
                "Beibehalten werden:  PLZ, Ort, Geschlecht, ICD-Codes, Abrechnungsziffern,\n" +
                "BSNR/LANR, Datum-Felder, techn. Felder, verschlüsselte eGK-Daten\n\n" +
                "*  Geburtsdatum: Jahreszahl bleibt  *";

            // The label fills the hint panel, and its padding keeps the text clear of the painted
            // border.
            Label lblHint = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 8, 10, 8),
                Font = AppTheme.FontSmall,
                ForeColor = AppTheme.TextSecondary,
                BackColor = Color.Transparent,
                Text = hintText
            };
            hintPanel.Controls.Add(lblHint);

            // Controls that span the panel width get their Width assigned in LayoutStep2
            _panelStep2.Controls.Add(infoBox);
            // Adding order matters: LayoutStep2 finds the hint panel as the fifth control (index
            // 4), so inserting another control before it here would make LayoutStep2 resize the
            // wrong one.
            _panelStep2.Controls.Add(_btnPseudo);
            _panelStep2.Controls.Add(_lblPseudoStatus);
            _panelStep2.Controls.Add(_btnOpenOutput);
            _panelStep2.Controls.Add(hintPanel);

            // Relayouts on the panel's own resize as well as from the card's Resize handler.
            _panelStep2.Resize += (_, __) => LayoutStep2();
        }

        /// <summary>
        /// Resizes the step 2 panel under the card header and stretches every right-anchored Panel,
        /// Label or TextBox to the panel width minus 60 px, with a 100 px minimum. For a 764 px
        /// card the panel is 764 wide, the info box, status label and hint panel are 704 wide, and
        /// the selected-file label inside the info box is 680 wide.
        /// </summary>
        private void LayoutStep2()
        {
            if (_panelStep2 == null) return;
            if (_card.ClientSize.Height <= 0) return;

            int cardW = _card.ClientSize.Width;

            _panelStep2.Size = new Size(cardW, _card.ClientSize.Height - 106);

            // Anything anchored to the right should track the panel width
            foreach (Control c in _panelStep2.Controls)
            {
                // Buttons fall outside the type filter, so they keep their fixed widths.
                if (c is Panel || c is Label || c is TextBox)
                {
                    if ((c.Anchor & AnchorStyles.Right) != 0)
                        c.Width = Math.Max(100, _panelStep2.Width - 60);
                }
            }

            // The hint panel (fifth control) is sized explicitly as well
            var hintPanel = _panelStep2.Controls.Count > 4 ? _panelStep2.Controls[4] as Panel : null;
            // The hint panel is also reached by the right-anchor loop; this sets the same width
            // explicitly.
            if (hintPanel != null)
                hintPanel.Width = Math.Max(100, _panelStep2.Width - 60);

            // Truncated text labels inside Step 2
            if (_lblSelFile != null)
                _lblSelFile.Width = Math.Max(100, (_lblSelFile.Parent?.Width ?? 124) - 24);

            // The status label gets the same width as the other full-width controls.
            if (_lblPseudoStatus != null)
                _lblPseudoStatus.Width = Math.Max(100, _panelStep2.Width - 60);
        }

        // ── Step 3: Send by Email ──────────────────────────────────────────────

        private void BuildStep3Panel()
        {
            // Starts hidden; GoToStep shows it on step 2.
            _panelStep3 = new Panel
            {
                Location = new Point(0, 106),
                BackColor = Color.White,
                Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            // Info box that names the pseudonymized file, styled like the one in step 2.
            Panel infoBox = new Panel
            {
                Location = new Point(30, 20),
                Height = 52,
                BackColor = AppTheme.PrimaryLight,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // One-pixel inset border, so the right and bottom edges stay visible.
            infoBox.Paint += (s, e) =>
            {
                using (Pen p = new Pen(AppTheme.Primary, 1f))
                    e.Graphics.DrawRectangle(p, 0, 0, infoBox.Width - 1, infoBox.Height - 1);
            };

            Label lblLabel = MakeLabel("Pseudonymisierte Datei:", AppTheme.FontSmallBold, AppTheme.TextPrimary,
                new Point(12, 8));
            lblLabel.BackColor = Color.Transparent;

            // Width is set in LayoutStep3 from the info box width minus 24 px.
            _lblStep3File = new Label
            {
                Location = new Point(12, 26),
                AutoSize = false, Height = 18,
                Font = AppTheme.FontSmall,
                ForeColor = AppTheme.TextSecondary,
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            infoBox.Controls.Add(lblLabel);
            infoBox.Controls.Add(_lblStep3File);

            // Zips the output and opens the mail dialog; it can be clicked more than once, and
            // each click rebuilds the ZIP.
            _btnSendMail = new Button
            {
                Text = "E-Mail öffnen",
                Location = new Point(30, 90),
                Width = 180, Height = 36,
                FlatStyle = FlatStyle.Flat,
                Font = AppTheme.FontBtnPrimary,
                ForeColor = Color.White,
                BackColor = AppTheme.Primary,
                Cursor = Cursors.Hand
            };
            _btnSendMail.FlatAppearance.BorderSize = 0;
            _btnSendMail.FlatAppearance.MouseOverBackColor = AppTheme.PrimaryHover;
            _btnSendMail.Click += BtnSendMail_Click;

            // Shows the ZIP and mail progress and the outcome of each click.
            _lblMailStatus = new Label
            {
                Location = new Point(30, 182),
                AutoSize = false, Height = 48,
                Font = AppTheme.FontNormal,
                ForeColor = AppTheme.TextMuted,
                BackColor = Color.White,
                Text = "",
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // A 90 px hint panel below the status label, with the same border style as the step 2
            // hint panel.
            Panel hintPanel = new Panel
            {
                Location = new Point(30, 248),
                Height = 90,
                BackColor = Color.FromArgb(248, 250, 252),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            hintPanel.Paint += (s, e) =>
            {
                using (Pen p = new Pen(AppTheme.CardBorder, 1f))
                    e.Graphics.DrawRectangle(p, 0, 0, hintPanel.Width - 1, hintPanel.Height - 1);
            };

            // Static explanatory text for the mail step; it is only displayed.
            Label lblHint = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 8, 10, 8),
                Font = AppTheme.FontSmall,
                ForeColor = AppTheme.TextSecondary,
                BackColor = Color.Transparent,
                Text =
                    "Das Standard-E-Mail-Programm (Outlook, Thunderbird\u00A0u.\u00A0a.) wird geöffnet mit:\n" +
                    "•  Empfänger vorausgefült\n" +
                    "•  Betreff: Quartal und Dateiname\n" +
                    "•  Anhang: pseudonymisierte .con-Datei\n\n" +
                    "Sie können die E-Mail vor dem Absenden noch bearbeiten."
            };
            hintPanel.Controls.Add(lblHint);

            // Controls are added in the order the layout expects; LayoutStep3 addresses them by
            // anchor, not by index.
            _panelStep3.Controls.Add(infoBox);
            _panelStep3.Controls.Add(_btnSendMail);
            _panelStep3.Controls.Add(_lblMailStatus);
            _panelStep3.Controls.Add(hintPanel);

            // Relayouts on the panel's own resize as well as from the card's Resize handler.
            _panelStep3.Resize += (_, __) => LayoutStep3();
        }

        /// <summary>
        /// Same fitting as LayoutStep2 but with no type filter: every right-anchored child of the
        /// step 3 panel gets the panel width minus 60 px. The button keeps its width because
        /// controls default to a top-left anchor.
        /// </summary>
        private void LayoutStep3()
        {
            if (_panelStep3 == null) return;
            if (_card.ClientSize.Height <= 0) return;

            int cardW = _card.ClientSize.Width;

            _panelStep3.Size = new Size(cardW, _card.ClientSize.Height - 106);

            foreach (Control c in _panelStep3.Controls)
            {
                if ((c.Anchor & AnchorStyles.Right) != 0)
                    c.Width = Math.Max(100, _panelStep3.Width - 60);
            }

            // The file label inside the info box keeps 12 px of inset on each side, with a 100 px
            // minimum.
            if (_lblStep3File != null)
                _lblStep3File.Width = Math.Max(100, (_lblStep3File.Parent?.Width ?? 124) - 24);

            // The status label gets the same width as the other full-width controls.
            if (_lblMailStatus != null)
                _lblMailStatus.Width = Math.Max(100, _panelStep3.Width - 60);
        }

        // ══════════════════════════════════════════════════════════════════════
        // Step navigation
        // ══════════════════════════════════════════════════════════════════════

        private void GoToStep(int step)
        {
            // Steps run from 0 to 2. Asking for step 3, which is Next on the last step, drops the
            // pseudonymized path and restarts at step 0. The chosen file and the grid rows are
            // kept, so Next on step 0 is enabled again if a row is still selected.
            if (step >= 3)
            {
                // Wieder von vorne
                _pseudonymizedFilePath = null;
                GoToStep(0);
                return;
            }

            // _currentStep, the stepper highlight and panel visibility change together; the Back
            // and Next handlers compute their target from _currentStep.
            _currentStep = step;
            _stepper.ActiveStep = step;

            // Exactly one step panel is visible for any step from 0 to 2.
            _panelStep1.Visible = (step == 0);
            _panelStep2.Visible = (step == 1);
            _panelStep3.Visible = (step == 2);

            switch (step)
            {
                case 0:
                    _lblCardTitle.Text = "Quartalsdatei suchen";
                    _lblCardDesc.Text = "Wählen Sie ein Laufwerk oder Verzeichnis aus. " +
                                        "Die Suche erfolgt rekursiv nach allen .con-Dateien.";
                    _btnBack.Enabled = false; SetDisabledLook(_btnBack);
                    // Next is enabled only when a grid row is selected, since step 1 needs
                    // _selectedFile.
                    _btnNext.Text = "Weiter →"; SetNextEnabled(_grid.SelectedRows.Count > 0);
                    break;

                case 1:
                    _lblCardTitle.Text = "Pseudonymisieren";
                    _lblCardDesc.Text = "Name, Vorname, Adresse und Kontaktdaten werden " +
                                        "durch Pseudonyme ersetzt. Die Datei bleibt inhaltlich " +
                                        "vollständig und weiterhin verarbeitbar.";
                    _btnBack.Enabled = true; SetEnabledLook(_btnBack);
                    // Next stays disabled on step 1 until BtnPseudo_Click succeeds. Each entry
                    // into this step clears the last status and re-enables the button, so coming
                    // back from the mail step requires running it again before moving forward.
                    _btnNext.Text = "Versenden →"; SetNextEnabled(false);

                    // With no selected file the label keeps whatever text it had before.
                    if (_selectedFile != null)
                    {
                        _lblSelFile.Text = _selectedFile.FullPath;
                        _lblSelFile.ToolTip(_selectedFile.FullPath);
                    }

                    _lblPseudoStatus.Text = "";
                    _lblPseudoStatus.ForeColor = AppTheme.TextMuted;
                    _btnOpenOutput.Visible = false;
                    _btnPseudo.Enabled = true;
                    _btnPseudo.BackColor = AppTheme.Primary;

                    // Re-apply layout so widths/positions match the new context
                    LayoutStep2();
                    break;

                case 2:
                    _lblCardTitle.Text = "Per E-Mail senden";
                    _lblCardDesc.Text = "Öffnen Sie Ihr E-Mail-Programm mit der " +
                                        "pseudonymisierten Datei als Anhang. " +
                                        "Empfänger und Betreff werden automatisch vorausgefült.";
                    _btnBack.Enabled = true; SetEnabledLook(_btnBack);
                    // Next is always enabled on the last step; its click asks for step 3, which
                    // GoToStep turns into a restart.
                    _btnNext.Text = "Fertig ✓"; SetNextEnabled(true);

                    // The label is only updated when a path exists; otherwise it keeps its
                    // previous text.
                    if (_pseudonymizedFilePath != null)
                    {
                        _lblStep3File.Text = Path.GetFileName(_pseudonymizedFilePath);
                        _lblStep3File.ToolTip(_pseudonymizedFilePath);
                    }

                    _lblMailStatus.Text = "";
                    _lblMailStatus.ForeColor = AppTheme.TextMuted;

                    // Relayouts so the new file name gets the current widths.
                    LayoutStep3();
                    break;
            }
        }

        /// <summary>
        /// Keeps Next's enabled state and its colour in step, since a flat button's back colour
        /// does not change by itself when it is disabled.
        /// </summary>
        private void SetNextEnabled(bool enabled)
        {
            _btnNext.Enabled = enabled;
            _btnNext.BackColor = enabled ? AppTheme.Primary : AppTheme.PrimaryDisabled;
        }

        /// <summary>
        /// Normal secondary-button colours: foreground, background and border.
        /// </summary>
        private static void SetEnabledLook(Button btn)
        {
            btn.ForeColor = AppTheme.BtnSecFore;
            btn.BackColor = AppTheme.BtnSecBack;
            btn.FlatAppearance.BorderColor = AppTheme.BtnSecBorder;
        }

        /// <summary>
        /// Muted colours for a disabled secondary button; the caller sets Enabled separately.
        /// </summary>
        private static void SetDisabledLook(Button btn)
        {
            btn.ForeColor = AppTheme.TextMuted;
            btn.BackColor = Color.FromArgb(242, 244, 247);
            btn.FlatAppearance.BorderColor = Color.FromArgb(215, 220, 228);
        }

        // ══════════════════════════════════════════════════════════════════════
        // Event handlers
        // ══════════════════════════════════════════════════════════════════════

        private async void BtnSearch_Click(object sender, EventArgs e)
        {
            // Lets the user pick a root folder, then searches it on a pool thread while the grid
            // fills in live. The grid is cleared first, the search button is disabled and the
            // cancel button shown; the finally block restores them whatever the outcome.
            using (FolderBrowserDialog dlg = new FolderBrowserDialog
            {
                Description = "Wählen Sie ein Laufwerk oder Verzeichnis zum Durchsuchen:",
                ShowNewFolderButton = false
            })
            {
                // A cancelled dialog returns before anything changes, so the previous grid and
                // status stay as they were.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                string rootPath = dlg.SelectedPath;
                _grid.Rows.Clear();
                _btnSearch.Enabled = false;
                _btnCancelSearch.Enabled = true;
                _btnCancelSearch.Visible = true;
                _lblStatus.Text = "Suche wird vorbereitet…";
                _lblStatus.ForeColor = AppTheme.TextSecondary;
                Cursor = Cursors.WaitCursor;

                // Each search gets a new token source; the cancel button reaches it through the
                // field.
                _searchCancellation = new CancellationTokenSource();
                var token = _searchCancellation.Token;

                // The worker adds to this list under a lock; after the await it holds every file
                // that was found, and after a cancellation it holds those found up to that point.
                List<ConFileItem> foundFiles = new List<ConFileItem>();
                SearchState searchState = new SearchState();

                try
                {
                    // Passing the token to Task.Run as well means a cancellation before the task
                    // starts also ends in OperationCanceledException.
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        SearchConFilesRecursive(rootPath, foundFiles, searchState, token);
                    }, token);

                    // Final status after search completes
                    if (foundFiles.Count == 0)
                    {
                        // The no-result message still reports how many directories were searched.
                        _lblStatus.Text = $"Keine .con-Dateien gefunden. ({searchState.ScannedCount} Verzeichnisse durchsucht)";
                        _lblStatus.ForeColor = AppTheme.TextMuted;
                    }
                    else
                    {
                        // Singular or plural wording: one file gives "1 Datei", and three give "3
                        // Dateien".
                        string count = foundFiles.Count == 1 ? "1 Datei" : $"{foundFiles.Count} Dateien";
                        _lblStatus.Text = $"{count} gefunden. ({searchState.ScannedCount} Verzeichnisse durchsucht)";
                        _lblStatus.ForeColor = AppTheme.Primary;
                    }
                }
                catch (OperationCanceledException)
                {
                    // After a cancellation the rows already inserted stay in the grid, and the
                    // count shows how many there are.
                    _lblStatus.Text = $"Suche abgebrochen. {foundFiles.Count} Datei(en) gefunden. ({searchState.ScannedCount} Verzeichnisse durchsucht)";
                    _lblStatus.ForeColor = Color.DarkOrange;
                }
                catch (Exception ex)
                {
                    // Any other failure that reaches this point is shown in red in the status
                    // label.
                    _lblStatus.Text = $"Fehler bei der Suche: {ex.Message}";
                    _lblStatus.ForeColor = Color.Crimson;
                }
                finally
                {
                    _btnSearch.Enabled = true;
                    _btnCancelSearch.Visible = false;
                    Cursor = Cursors.Default;
                    // Disposing and nulling the source means a late cancel click does nothing,
                    // because BtnCancelSearch_Click uses a null-conditional call.
                    _searchCancellation?.Dispose();
                    _searchCancellation = null;
                }
            }
        }

        /// <summary>
        /// Only requests cancellation: the worker stops at its next token check, and
        /// BtnSearch_Click writes the final status. The button is disabled so it cannot be pressed
        /// again while the search winds down.
        /// </summary>
        private void BtnCancelSearch_Click(object sender, EventArgs e)
        {
            _searchCancellation?.Cancel();
            _btnCancelSearch.Enabled = false;
            _lblStatus.Text = "Suche wird abgebrochen…";
        }

        /// <summary>
        /// Walks the tree depth first on the worker thread. It adds this directory's .con files,
        /// then recurses into each subdirectory in the order Directory.GetDirectories returns them.
        /// Each status and grid update goes through Invoke, which blocks the worker until the UI
        /// thread has applied it.
        /// </summary>
        private void SearchConFilesRecursive(string directory, List<ConFileItem> results,
                                             SearchState state, CancellationToken token)
        {
            // Throws OperationCanceledException up through every recursion level; the catches in
            // this method take UnauthorizedAccessException, PathTooLongException and every other
            // exception but a cancellation.
            token.ThrowIfCancellationRequested();

            try
            {
                // Update progress
                state.ScannedCount++;
                // ScannedCount counts every directory entered, including ones whose listing then
                // fails. Only this single worker thread increments it.
                int currentCount = state.ScannedCount;
                this.Invoke((Action)(() =>
                {
                    // The path is shortened to 70 characters: a 100-character path shows its first
                    // 33 and last 33 characters around an ellipsis.
                    _lblStatus.Text = $"Durchsuche: {ShortenPath(directory, 70)}\n{results.Count} Datei(en) gefunden, {currentCount} Verzeichnisse durchsucht";
                }));

                // Scan current directory
                string[] files = Directory.GetFiles(directory, "*.con", SearchOption.TopDirectoryOnly);
                // Subdirectories are not listed here (TopDirectoryOnly); the explicit recursion
                // below handles them, so each level can skip its own failures.
                foreach (var filePath in files)
                {
                    // Cancellation is checked before each file, so a stop request takes effect
                    // between files rather than only between directories.
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // A file that ConFileScanner.FromFile rejects with an exception is left
                        // out. The empty catch below also swallows a failing grid update for that
                        // file.
                        ConFileItem item = ConFileScanner.FromFile(filePath);
                        // The list is shared with the UI thread, which reads its count inside the
                        // status update.
                        lock (results)
                        {
                            results.Add(item);
                        }
                        // Add to grid progressively
                        this.Invoke((Action)(() =>
                        {
                            // Inserts the row at its sorted position on the UI thread.
                            AddFileToGrid(item);
                        }));
                    }
                    catch { /* Skip in the event of parsing errors */ }
                }

                // Recursion into subdirectories
                string[] subDirs = Directory.GetDirectories(directory);
                // If GetFiles or GetDirectories throws, the outer catch skips the rest of this
                // directory, including all of its subdirectories.
                foreach (var subDir in subDirs)
                {
                    // Checks cancellation before descending, so a stop request ends the walk at
                    // the next directory boundary.
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // A cancellation from any nested level is not caught here and unwinds the
                        // whole walk.
                        SearchConFilesRecursive(subDir, results, state, token);
                    }
                    catch (UnauthorizedAccessException) { /* Skip inaccessible subdirectories */ }
                    catch (PathTooLongException) { /* Skip paths that are too long */ }
                }
            }
            catch (UnauthorizedAccessException) { /* Skip inaccessible directory */ }
            catch (Exception ex) when (!(ex is OperationCanceledException)) { /* Skip other errors */ }
        }

        private void PopulateGrid(List<ConFileItem> files)
        {
            _grid.Rows.Clear();
            if (files == null || files.Count == 0) return;

            foreach (ConFileItem f in files.OrderByDescending(f => f.QuarterText)
                                            .ThenByDescending(f => f.LastWriteTime))
            {
                DataGridViewRow row = new DataGridViewRow();
                row.CreateCells(_grid,
                    f.QuarterText,
                    f.FileName,
                    f.DirectoryPath,
                    f.LastWriteTime.ToString("dd.MM.yyyy"));
                row.Tag = f;
                _grid.Rows.Add(row);
            }

            if (_grid.Rows.Count > 0) _grid.Rows[0].Selected = true;
        }

        /// <summary>
        /// Runs on every selection change, including the automatic selection that AddFileToGrid
        /// makes. An empty selection disables Next but keeps the previous _selectedFile.
        /// </summary>
        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            bool hasSel = _grid.SelectedRows.Count > 0;
            // Tag holds the ConFileItem attached when the row was built; a row without one leaves
            // _selectedFile null.
            if (hasSel) _selectedFile = _grid.SelectedRows[0].Tag as ConFileItem;
            SetNextEnabled(hasSel);
        }

        private async void BtnPseudo_Click(object sender, EventArgs e)
        {
            // Ignores clicks while a run is in progress or when no file has been chosen.
            if (_isWorking || _selectedFile == null) return;

            // The button, status and cursor are set on the UI thread before the task starts.
            _isWorking = true;
            _btnPseudo.Enabled = false;
            _btnPseudo.BackColor = AppTheme.PrimaryDisabled;
            _lblPseudoStatus.Text = "Pseudonymisiere…";
            _lblPseudoStatus.ForeColor = AppTheme.TextSecondary;
            _btnOpenOutput.Visible = false;
            Cursor = Cursors.WaitCursor;

            PseudonymizationResult res;
            string key = "";
            // Input and output paths are copied to locals on the UI thread before the task starts,
            // so the worker does not read form fields.
            string inPath = _selectedFile.FullPath;
            string outDir = _outputFolder;

            try
            {
                // The service runs on a pool thread. An exception from it is turned into a failed
                // result below, so both outcomes share the same display code.
                res = await System.Threading.Tasks.Task.Run(() =>
                {
                    var svc = new PseudonymizationService(
                        string.IsNullOrEmpty(key) ? null : key);
                    return svc.Pseudonymize(inPath, outDir);
                });
            }
            catch (Exception ex)
            {
                res = new PseudonymizationResult { Success = false, ErrorMessage = ex.Message };
            }
            finally
            {
                // _isWorking is cleared in finally, so a failed run does not block later attempts.
                _isWorking = false;
                Cursor = Cursors.Default;
            }

            // On success the output path is stored for the mail step, the replacement counts are
            // shown, and Next is enabled.
            if (res.Success)
            {
                _pseudonymizedFilePath = res.OutputPath;
                _lblPseudoStatus.Text =
                    "✅  Fertig!\n" +
                    $"{res.PatientsReplaced} Patient(en), {res.FieldsReplaced} Felder ersetzt.\n" +
                    $"Ausgabe: {Path.GetFileName(res.OutputPath)}";
                _lblPseudoStatus.ForeColor = Color.FromArgb(22, 130, 90);
                _btnOpenOutput.Visible = true;
                SetNextEnabled(true);
            }
            else
            {
                // On failure the error is shown, and the button is re-enabled for another attempt.
                _lblPseudoStatus.Text = "❌  Fehler: " + res.ErrorMessage;
                _lblPseudoStatus.ForeColor = Color.Crimson;
                _btnPseudo.Enabled = true;
                _btnPseudo.BackColor = AppTheme.Primary;
            }
        }

        private void BtnBack_Click(object sender, EventArgs e)
        {
            // Ignored on step 0, where the button is also disabled.
            if (_currentStep > 0) GoToStep(_currentStep - 1);
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            // From the last step this asks for step 3, which GoToStep turns into a restart at step
            // 0.
            GoToStep(_currentStep + 1);
        }

        private void BtnOpen_Click(object sender, EventArgs e)
        {
            try
            {
                // The folder is created first so Explorer always has a target. The path is quoted
                // so a path containing spaces stays one argument.
                if (!Directory.Exists(_outputFolder))
                    Directory.CreateDirectory(_outputFolder);
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + _outputFolder + "\"",
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                // A failure to create or open the folder is shown as a warning and does not end
                // the wizard.
                MessageBox.Show("Ordner konnte nicht geöffnet werden:\n" + ex.Message,
                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BtnSendMail_Click(object sender, EventArgs e)
        {
            const string recipient = "info@tornerix.example";

            // Checks that the file still exists on disk, not just that a path was stored, since it
            // may have been moved or deleted after step 2.
            if (_pseudonymizedFilePath == null || !File.Exists(_pseudonymizedFilePath))
            {
                _lblMailStatus.Text = "Die pseudonymisierte Datei wurde nicht gefunden.";
                _lblMailStatus.ForeColor = Color.Crimson;
                return;
            }

            // A quarter of "23/4" gives the subject "KVDT-Abrechnung 23/4 – pseudonymisiert"; when
            // no quarter is known, that part is left out.
            string quarter = _selectedFile?.QuarterText ?? "";
            string subject = string.IsNullOrEmpty(quarter)
                ? "KVDT-Abrechnung – pseudonymisiert"
                : "KVDT-Abrechnung " + quarter + " – pseudonymisiert";
            string body =
                "Sehr geehrte Damen und Herren,\r\n\r\n" +
                "anbei die pseudonymisierte KVDT-Quartalsdatei als ZIP-Archiv.\r\n\r\n" +
                "Mit freundlichen Grüßen";

            try
            {
                _lblMailStatus.Text = "Erstelle ZIP-Archiv...";
                _lblMailStatus.ForeColor = AppTheme.TextSecondary;
                // Lets the UI thread repaint the status label before the synchronous ZIP step
                // blocks it.
                Application.DoEvents();

                // Returns null after showing its own error box, so a failure is reported both in
                // that box and in the status label.
                string zipPath = CreateZipArchive(_pseudonymizedFilePath);
                if (zipPath == null || !File.Exists(zipPath))
                {
                    _lblMailStatus.Text = "Fehler beim Erstellen des ZIP-Archivs.";
                    _lblMailStatus.ForeColor = Color.Crimson;
                    return;
                }

                // true means the mail program was opened; false is shown as a cancelled dialog.
                bool mailOpened = MailService.OpenMailDialog(recipient, subject, body, zipPath);

                if (mailOpened)
                {
                    _lblMailStatus.Text = "✓  E-Mail-Programm geöffnet. Bitte E-Mail prüfen und absenden.";
                    _lblMailStatus.ForeColor = Color.FromArgb(22, 130, 90);
                }
                else
                {
                    _lblMailStatus.Text = "E-Mail-Dialog abgebrochen.";
                    _lblMailStatus.ForeColor = AppTheme.TextMuted;
                }
            }
            catch (Exception ex)
            {
                // Any other exception from zipping or opening mail is shown in red.
                _lblMailStatus.Text = "Fehler: " + ex.Message;
                _lblMailStatus.ForeColor = Color.Crimson;
            }
        }

        /// <summary>
        /// Erstellt ein ZIP-Archiv mit der pseudonymisierten .con Datei.
        /// </summary>
        private string CreateZipArchive(string conFilePath)
        {
            try
            {
                // The ZIP sits next to the input file: abc.con becomes abc.zip in the same folder.
                string zipPath = Path.ChangeExtension(conFilePath, ".zip");

                // Vorhandene ZIP-Datei entfernen
                if (File.Exists(zipPath))
                {
                    // ZipArchiveMode.Create only creates new files and throws if the file already
                    // exists, so an archive from an earlier click is removed first.
                    File.Delete(zipPath);
                }

                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    string fileName = Path.GetFileName(conFilePath);
                    // The entry is named with the bare file name, so the archive contains no
                    // folder structure.
                    zip.CreateEntryFromFile(conFilePath, fileName, CompressionLevel.Optimal);
                }

                return zipPath;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Erstellen des ZIP-Archivs:\n" + ex.Message,
                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Callers treat null as failure; the message box has already told the user why.
                return null;
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        // Helpers
        // ══════════════════════════════════════════════════════════════════════

        private static Button MakeSecBtn(string text, Point loc, int width)
        {
            // Builds a secondary-style flat button, 30 px high with a one-pixel border; callers
            // raise its Height where a band needs taller buttons.
            Button b = new Button
            {
                Text = text,
                Location = loc,
                Width = width, Height = 30,
                FlatStyle = FlatStyle.Flat,
                Font = AppTheme.FontSmall,
                ForeColor = AppTheme.BtnSecFore,
                BackColor = AppTheme.BtnSecBack,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = AppTheme.BtnSecBorder;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 240, 246);
            return b;
        }

        private static Label MakeLabel(string text, Font font, Color fore, Point loc)
        {
            // Auto-sized label with a transparent back colour, so it takes the colour of whatever
            // panel it is placed on.
            return new Label
            {
                Text = text, Font = font, ForeColor = fore,
                AutoSize = true, Location = loc,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Paints over the button after its own drawing: a 14×10 body and a 7×4 tab in white with
        /// alpha 200. For the 34 px search button cy is 17, so the body spans y 12–22 and the tab y
        /// 10–14, at x 10 inside the 30 px text padding.
        /// </summary>
        private static void PaintFolderIcon(object sender, PaintEventArgs e)
        {
            Button b = (Button)sender;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int x = 10, cy = b.Height / 2;
            using (SolidBrush br = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
            {
                g.FillRectangle(br, x, cy - 5, 14, 10);
                g.FillRectangle(br, x, cy - 7, 7, 4);
            }
        }

        private static string ShortenPath(string path, int maxLen)
        {
            // Paths at or under maxLen are returned unchanged.
            if (path.Length <= maxLen) return path;
            // The result has 2·head + 1 characters: a limit of 55 gives head 25 and 51 characters,
            // and a limit of 70 gives head 33 and 67.
            int head = (maxLen - 4) / 2;
            return path.Substring(0, head) + "…" + path.Substring(path.Length - head);
        }

        // ══════════════════════════════════════════════════════════════════════
        // Incremental Grid & Sorting for Real-Time Search
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Adds a single ConFileItem to the grid in sorted position (Quarter DESC, LastWriteTime DESC).
        /// </summary>
        private void AddFileToGrid(ConFileItem item)
        {
            // Builds the row with the same four values as the grid columns and attaches the item
            // as Tag, so selection can recover it.
            DataGridViewRow row = new DataGridViewRow();
            row.CreateCells(_grid,
                item.QuarterText,
                item.FileName,
                item.DirectoryPath,
                item.LastWriteTime.ToString("dd.MM.yyyy"));
            row.Tag = item;

            // Insert in sorted position (Quarter DESC, then LastWriteTime DESC)
            int insertIndex = _grid.Rows.Count;
            // Linear scan for the first existing row the new item should precede. Items that
            // compare equal go after existing ones, so ties keep their arrival order. Rows without
            // a ConFileItem tag are passed over, and if no row qualifies the new row is appended.
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                ConFileItem existingItem = _grid.Rows[i].Tag as ConFileItem;
                if (existingItem == null) continue;

                // Compare: newer quarters come first
                int comparison = CompareQuarterDescending(item, existingItem);
                // A negative result means the new item is newer than the existing one and belongs
                // before it.
                if (comparison < 0)  // item should come before this existing item
                {
                    insertIndex = i;
                    break;
                }
            }

            // Inserting above the selected row moves the selection with the row, so the user's
            // choice stays selected.
            _grid.Rows.Insert(insertIndex, row);

            // Auto-select first row if nothing is selected
            if (_grid.SelectedRows.Count == 0 && _grid.Rows.Count > 0)
            {
                // Selecting row 0 raises SelectionChanged, which sets _selectedFile and enables
                // Next as soon as the first file arrives.
                _grid.Rows[0].Selected = true;
            }
        }

        /// <summary>
        /// Compares two ConFileItems for descending order (newest quarter first).
        /// </summary>
        private static int CompareQuarterDescending(ConFileItem a, ConFileItem b)
        {
            // Parse quarter strings (e.g., "23/4") to numeric quarter index
            var (yearA, quarterA) = ParseQuarter(a.QuarterText);
            // Orders by year, then quarter, then modification time, all descending. For "23/4"
            // versus "24/1" the year difference 24 - 23 = 1 is positive, so the first item sorts
            // after the second.
            var (yearB, quarterB) = ParseQuarter(b.QuarterText);

            // Descending: newer year first
            if (yearA != yearB) return yearB - yearA;

            // Descending: newer quarter first
            if (quarterA != quarterB) return quarterB - quarterA;

            // Descending: newer file modification date first
            return b.LastWriteTime.CompareTo(a.LastWriteTime);
        }

        /// <summary>
        /// Parses a quarter string like "23/4" into (23, 4). Returns (0, 0) on error.
        /// </summary>
        private static (int year, int quarter) ParseQuarter(string quarterText)
        {
            // Null or empty text gives (0, 0), so such items sort after every item with a positive
            // year.
            if (string.IsNullOrEmpty(quarterText)) return (0, 0);
            string[] parts = quarterText.Split('/');
            // Anything other than exactly one slash, such as "2023" or "23/4/1", gives (0, 0).
            if (parts.Length != 2) return (0, 0);
            // A failed TryParse leaves its part at 0, so "x/3" gives (0, 3) and "23/x" gives (23,
            // 0).
            int.TryParse(parts[0], out int year);
            int.TryParse(parts[1], out int quarter);
            return (year, quarter);
        }

        // ── Search progress state ──────────────────────────────────────────────

        private class SearchState
        {
            /// <summary>
            /// Directory counter shared by all recursion levels of one search; as a class instance,
            /// every level increments the same counter, and the UI reads its final value after the
            /// await.
            /// </summary>
            public int ScannedCount { get; set; }
        }
    }
}
