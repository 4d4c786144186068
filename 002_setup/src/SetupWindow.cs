/*
 * Shows a Windows Forms setup window. The user picks a folder, a caller-supplied install action
 * runs on a background thread, and the window then offers to start the installed game. A chooser
 * view and an activity view share one panel, and only one is visible at a time. ChooseState,
 * StartInstall, ShowFault and Succeeded each rewrite the heading, summary, hint and buttons for
 * their phase, using the working, failed and Installed flags. Progress reports from the worker
 * thread go through OnUi to the UI thread before Report updates the labels and the progress bar.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The colour fields below form the palette shared by the form and by the banner, buttons and
/// progress bar it draws itself.
/// </summary>
internal sealed class SetupWindow : Form {
    private static readonly Color Coal = Color.FromArgb(24, 19, 20);
    private static readonly Color Deep = Color.FromArgb(17, 14, 15);
    private static readonly Color Brass = Color.FromArgb(220, 181, 115);
    private static readonly Color Ivory = Color.FromArgb(243, 232, 214);
    private static readonly Color Muted = Color.FromArgb(196, 179, 164);
    private static readonly Color Edge = Color.FromArgb(100, 76, 59);
    private static readonly Color Garnet = Color.FromArgb(119, 39, 40);
    private static readonly Color ErrorInk = Color.FromArgb(255, 179, 160);
    /// <summary>
    /// The same file name serves three purposes: it marks a folder as an existing install, it is
    /// checked for after installing, and it is the program that Launch starts.
    /// </summary>
    private const string LauncherName = "Survival-Prime-Evil.exe";

    /// <summary>
    /// Set only by Succeeded. It is public so that the caller can read the outcome after the window
    /// closes.
    /// </summary>
    public bool Installed { get; private set; }
    /// <summary>
    /// Receives the full target folder and a progress callback that takes a stage text and a
    /// percentage. It is called on a worker thread.
    /// </summary>
    private readonly Action<string, Action<string, int>> install;
    private readonly TextBox folder = new TextBox();
    private readonly Label heading = new Label();
    private readonly Label summary = new Label();
    private readonly Label stage = new Label();
    private readonly Label percentage = new Label();
    private readonly Label hint = new Label();
    private readonly TextBox error = new TextBox();
    private readonly Panel context = new Panel();
    private readonly Panel details = new Panel();
    private readonly TableLayoutPanel choose = new TableLayoutPanel();
    private readonly TableLayoutPanel activity = new TableLayoutPanel();
    private readonly ProgressTrack track = new ProgressTrack();
    private readonly Button browse = MakeButton("&Browse…", false);
    private readonly Button primary = MakeButton("&Install", true);
    private readonly Button close = MakeButton("&Close", false);
    private readonly Font bodyFont;
    private readonly Font headingFont;
    /// <summary>
    /// True from the start of an install until Succeeded or ShowFault runs. While it is set, the
    /// form cannot be closed by the user and typing in the folder box does not reset the view.
    /// </summary>
    private bool working;
    /// <summary>
    /// Set by ShowFault and cleared when the next install starts. It switches the chooser view to
    /// its Retry wording.
    /// </summary>
    private bool failed;
    private string installedFolder;

    public SetupWindow(string defaultFolder, Action<string, Action<string, int>> install) {
        if (install == null) throw new ArgumentNullException("install");
        this.install = install;

        SuspendLayout();
        // Sizes and fonts below are written for 96 dpi and are scaled to the monitor's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Text = "Survival Prime Evil Setup";
        StartPosition = FormStartPosition.CenterScreen;
        bodyFont = new Font("Segoe UI", 10f);
        Font = bodyFont;
        headingFont = new Font("Georgia", 21f, FontStyle.Bold);
        BackColor = Coal;
        ForeColor = Ivory;
        MaximizeBox = false;
        ClientSize = new Size(706, 506);
        MinimumSize = new Size(604, 515);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var root = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The banner is 132 units tall, the page takes the remaining height, and the footer is 72
        // units tall.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 132f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));
        root.Controls.Add(new Banner(), 0, 0);

        var page = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Margin = Padding.Empty,
            Padding = new Padding(30, 20, 30, 8),
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The chooser and the activity view share this fixed-height row, so neither of them can
        // grow the page.
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 85f));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        StyleLabel(heading, Ivory);
        heading.Font = headingFont;
        heading.Margin = new Padding(0, 0, 0, 6);
        StyleLabel(summary, Muted);
        summary.Margin = new Padding(0, 0, 0, 14);
        page.Controls.Add(heading, 0, 0);
        page.Controls.Add(summary, 0, 1);

        context.Dock = DockStyle.Fill;
        context.Margin = Padding.Empty;
        BuildChooser();
        BuildActivity();
        // Both views fill the same panel. Only their Visible flags decide which one is shown.
        context.Controls.Add(choose);
        context.Controls.Add(activity);
        page.Controls.Add(context, 0, 2);

        details.Dock = DockStyle.Fill;
        details.Margin = Padding.Empty;
        StyleLabel(hint, Muted);
        hint.AutoSize = false;
        hint.Dock = DockStyle.Fill;
        error.ReadOnly = true;
        error.Multiline = true;
        error.ScrollBars = ScrollBars.Vertical;
        error.BorderStyle = BorderStyle.None;
        error.BackColor = Coal;
        error.ForeColor = ErrorInk;
        error.Dock = DockStyle.Fill;
        error.AccessibleName = "Setup message";
        // The hint and the error box overlap in the same way. ChooseState, StartInstall and Launch
        // decide which one is visible.
        details.Controls.Add(hint);
        details.Controls.Add(error);
        page.Controls.Add(details, 0, 3);
        root.Controls.Add(page, 0, 1);

        var footer = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(16, 14, 26, 12),
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Deep,
        };
        // Draws a one-pixel line along the top edge of the footer to separate it from the page.
        footer.Paint += (sender, e) => {
            using (var hairline = new Pen(Edge)) e.Graphics.DrawLine(hairline, 0, 0, footer.Width, 0);
        };
        // The flow runs right to left, so the primary button added first sits at the far right and
        // Close sits to its left.
        footer.Controls.Add(primary);
        footer.Controls.Add(close);
        root.Controls.Add(footer, 0, 2);
        Controls.Add(root);

        browse.Click += Browse;
        // Recomputes the upgrade wording and button state on each edit, but only in the chooser
        // phase, so the progress and finished views are not overwritten.
        folder.TextChanged += (sender, e) => { if (!working && !Installed) ChooseState(); };
        // After a successful install the same button launches the game instead of installing
        // again.
        primary.Click += (sender, e) => { if (Installed) Launch(); else StartInstall(); };
        close.Click += (sender, e) => Close();
        FormClosing += (sender, e) => {
            // Only user-initiated closing is blocked during an install. Other close reasons, such
            // as a Windows shutdown, still proceed.
            if (working && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        };
        // Enter presses the primary button and Escape presses Close. Close is disabled while an
        // install runs.
        AcceptButton = primary;
        CancelButton = close;

        // A null default becomes empty text, which leaves the primary button disabled.
        folder.Text = defaultFolder ?? "";
        ChooseState();
        ActiveControl = primary;
        ResumeLayout(true);
    }

    private void BuildChooser() {
        choose.Dock = DockStyle.Fill;
        choose.Margin = Padding.Empty;
        choose.ColumnCount = 2;
        choose.RowCount = 2;
        choose.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        choose.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        choose.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
        choose.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var label = new Label();
        StyleLabel(label, Brass);
        label.Text = "&Installation folder";
        choose.Controls.Add(label, 0, 0);
        choose.SetColumnSpan(label, 2);

        folder.BackColor = Deep;
        folder.ForeColor = Ivory;
        folder.BorderStyle = BorderStyle.FixedSingle;
        // This font belongs to the form, not to the text box, and Dispose releases it.
        folder.Font = new Font(Font.FontFamily, 11f);
        folder.AccessibleName = "Installation folder";
        folder.Dock = DockStyle.Top;
        folder.Margin = new Padding(0, 6, 12, 0);
        choose.Controls.Add(folder, 0, 1);

        browse.Margin = Padding.Empty;
        browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        choose.Controls.Add(browse, 1, 1);
    }

    private void BuildActivity() {
        activity.Dock = DockStyle.Fill;
        activity.Margin = Padding.Empty;
        activity.ColumnCount = 2;
        activity.RowCount = 3;
        activity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        activity.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        activity.RowStyles.Add(new RowStyle(SizeType.Absolute, 33f));
        activity.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
        activity.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        StyleLabel(stage, Ivory);
        StyleLabel(percentage, Brass);
        // Keeps the percentage label at the right edge of its auto-sized column.
        percentage.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        activity.Controls.Add(stage, 0, 0);
        activity.Controls.Add(percentage, 1, 0);

        track.Dock = DockStyle.Fill;
        track.Margin = new Padding(0, 0, 0, 5);
        activity.Controls.Add(track, 0, 1);
        // The bar spans both columns in the 20-unit row. The last row takes whatever space is
        // left.
        activity.SetColumnSpan(track, 2);
    }

    private static void StyleLabel(Label label, Color ink) {
        label.AutoSize = true;
        label.Dock = DockStyle.Fill;
        label.Margin = Padding.Empty;
        label.ForeColor = ink;
    }

    /// <summary>
    /// Enabled buttons paint normally. Disabled ones are drawn by hand with the muted ink on the
    /// deep background, and the ampersand mnemonic marker is hidden.
    /// </summary>
    private sealed class WizardButton : Button {
        protected override void OnPaint(PaintEventArgs e) {
            if (Enabled) {
                base.OnPaint(e);
                return;
            }
            e.Graphics.Clear(Deep);
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Edge, ButtonBorderStyle.Solid);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.HidePrefix);
        }
    }

    private sealed class ProgressTrack : Control {
        private int amount;
        public ProgressTrack() {
            DoubleBuffered = true;
            AccessibleName = "Installation progress";
            AccessibleRole = AccessibleRole.ProgressBar;
        }

        /// <summary>
        /// The value is stored as given. Report clamps it to 0..100 before calling this.
        /// </summary>
        public void SetProgress(int value) {
            amount = value;
            AccessibleDescription = value + "%";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            // Below two pixels, the border and fill rectangles would have negative sizes.
            if (Width < 2 || Height < 2) return;
            var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            e.Graphics.Clear(Deep);
            var usableWidth = Width - 2;
            // The fill sits inside the one-pixel border and uses integer division. For example,
            // with a width of 300 the usable width is 298, and 50 percent gives a fill of 149
            // pixels.
            int width = usableWidth * amount / 100;
            if (width > 0) {
                var fill = new Rectangle(1, 1, width, Height - 2);
                using (var brush = new LinearGradientBrush(fill, Garnet, Brass, 0f)) e.Graphics.FillRectangle(brush, fill);
            }
            using (var pen = new Pen(Edge)) e.Graphics.DrawRectangle(pen, bounds);
        }
    }

    /// <summary>
    /// The featured button is wider at minimum and has a garnet fill with a brass border. The
    /// others use coal with the edge colour.
    /// </summary>
    private static Button MakeButton(string text, bool featured) {
        return new WizardButton {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(featured ? 130 : 90, 35),
            Padding = new Padding(9, 4, 9, 4),
            Margin = new Padding(4, 0, 4, 0),
            BackColor = featured ? Garnet : Coal,
            ForeColor = Ivory,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false,
            FlatAppearance = {
                BorderColor = featured ? Brass : Edge,
                MouseOverBackColor = featured ? Color.FromArgb(148, 50, 48) : Color.FromArgb(48, 38, 38),
            },
        };
    }

    /// <summary>
    /// A folder counts as an upgrade only if both the launcher and game\package.json exist there.
    /// If either is missing, it is treated as a fresh install.
    /// </summary>
    private static bool IsUpgrade(string path) {
        return File.Exists(Path.Combine(path, LauncherName))
            && File.Exists(Path.Combine(path, "game", "package.json"));
    }

    private void ChooseState() {
        bool upgrade = false;
        // Path.Combine can throw ArgumentException for characters that are not valid in a path.
        // Such text is simply treated as not an upgrade while the user is still typing.
        try { upgrade = IsUpgrade(folder.Text.Trim()); } catch (ArgumentException) { }

        choose.Visible = true;
        activity.Visible = false;
        // A failure takes priority over the upgrade wording. The upgrade hint text is still set
        // but stays hidden while the error is shown.
        heading.Text = failed ? "Setup needs your attention" : (upgrade ? "Update Survival Prime Evil" : "Install Survival Prime Evil");
        summary.Text = failed ? "Check the message below, then retry the installation."
            : (upgrade ? "Setup found an existing game in this folder." : "Choose where to install the Windows game.");
        hint.Text = upgrade ? "Setup will verify your existing game files before applying the update." : "Choose an empty folder or enter a new folder name.";
        error.Visible = failed;
        hint.Visible = !failed;
        primary.Text = failed ? "&Retry" : (upgrade ? "&Update" : "&Install");
        // Only blank text disables the button. Real path checks wait for StartInstall.
        primary.Enabled = folder.Text.Trim().Length > 0;
        close.Enabled = true;
    }

    private void Browse(object sender, EventArgs e) {
        using (var dialog = new FolderBrowserDialog()) {
            dialog.Description = "Choose the Survival Prime Evil installation folder.";
            dialog.ShowNewFolderButton = true;
            // The dialog starts at the current folder only if that folder already exists.
            if (Directory.Exists(folder.Text)) dialog.SelectedPath = folder.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        }
    }

    private void StartInstall() {
        // Stops a second install from starting while one is already running.
        if (working) return;
        string target;
        bool upgrade;
        try {
            string requested = folder.Text.Trim();
            string root = Path.GetPathRoot(requested);
            // Rejects paths that are not fully qualified. "Games" has an empty root, "\Games" has
            // the root "\" and "C:Games" has the root "C:", so all three fail. "C:\Games" has the
            // root "C:\" and passes.
            if (string.IsNullOrEmpty(root) || root == "\\" || root == "/" || root.EndsWith(":"))
                throw new IOException("Enter a full folder path, or use Browse to select one.");
            // Normalises the path. An invalid path throws here and ends up in ShowFault, like the
            // check above.
            target = Path.GetFullPath(requested);
            upgrade = IsUpgrade(target);
        } catch (Exception ex) {
            ShowFault(ex);
            return;
        }

        // The UI switches to the activity view before the worker starts, so no progress report can
        // arrive in the chooser view.
        working = true;
        failed = false;
        choose.Visible = false;
        activity.Visible = true;
        error.Visible = false;
        hint.Visible = true;
        heading.Text = upgrade ? "Updating your game" : "Installing your game";
        summary.Text = target;
        hint.Text = "Keep setup open until the file checks finish.";
        primary.Text = upgrade ? "Updating…" : "Installing…";
        primary.Enabled = close.Enabled = false;
        // Resets the bar and labels, which may still show values from an earlier failed attempt.
        Report("Preparing setup", 0);

        // The worker is a background thread, so it does not keep the process alive once the window
        // is gone.
        new Thread(delegate() {
            try {
                install(target, delegate(string text, int value) {
                    // Each report is posted with BeginInvoke, so the worker does not wait for the
                    // UI to repaint.
                    OnUi(delegate() { Report(text, value); });
                });
                // If the install action returns without an exception but the launcher is still
                // missing, the run is treated as a failure with a repair hint.
                if (!File.Exists(Path.Combine(target, LauncherName)))
                    throw new FileNotFoundException("The game launcher is missing from the selected folder. Retry setup to repair the installation.");
                OnUi(delegate() { Succeeded(target); });
            } catch (Exception ex) {
                // Any exception, whether from the install action or from the launcher check, is
                // shown on the UI thread.
                OnUi(delegate() { ShowFault(ex); });
            }
        }) { IsBackground = true }.Start();
    }

    private void OnUi(Action action) {
        // Reports that arrive after the form is disposed are dropped. BeginInvoke throws
        // InvalidOperationException when the form has no window handle, and that is swallowed so
        // the worker thread does not crash.
        if (IsDisposed || Disposing) return;
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    private void Report(string text, int value) {
        // Out-of-range values are clamped: 130 becomes 100 and -5 becomes 0.
        value = Math.Max(0, Math.Min(100, value));
        stage.Text = text ?? "";
        percentage.Text = value + "%";
        track.SetProgress(value);
    }

    /// <summary>
    /// Handles both validation errors raised before any work and failures from the worker. In both
    /// cases the chooser returns with the Retry wording and the message shown.
    /// </summary>
    private void ShowFault(Exception ex) {
        working = false;
        failed = true;
        error.Text = ex.Message;
        ChooseState();
        primary.Focus();
    }

    private void Succeeded(string target) {
        working = false;
        // Once Installed is set, folder edits no longer reset the view and the primary button
        // launches the game.
        Installed = true;
        installedFolder = target;
        heading.Text = "Your game is ready";
        summary.Text = target;
        Report("Installation complete", 100);
        hint.Text = "Select Play to open Survival Prime Evil.";
        primary.Text = "&Play";
        primary.Enabled = close.Enabled = true;
        primary.Focus();
    }

    private void Launch() {
        // Launching is possible only after a successful install and while no install is running.
        if (!Installed || working) return;
        try {
            var start = new ProcessStartInfo(Path.Combine(installedFolder, LauncherName)) {
                WorkingDirectory = installedFolder,
                UseShellExecute = true,
            };
            // The returned process object is disposed at once. The window closes only if the
            // launcher started.
            using (Process.Start(start)) { }
            Close();
        } catch (Exception ex) {
            // On failure the window stays open with the error visible and Play still enabled, so
            // the user can try again.
            error.Text = "Windows could not open the game. " + ex.Message;
            hint.Visible = false;
            error.Visible = true;
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing && !IsDisposed) {
            if (headingFont != null) headingFont.Dispose();
            // The text-box font is disposed only when it is not the form's own font, so the same
            // font object is never disposed twice.
            if (folder.Font != null && !ReferenceEquals(folder.Font, Font)) folder.Font.Dispose();
            if (bodyFont != null) bodyFont.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Draws the header. Both images are read from embedded resources when the banner is built, so
    /// a missing resource throws while the window is being created.
    /// </summary>
    private sealed class Banner : Control {
        private readonly Bitmap logo = ReadArt("prime-logo");
        private readonly Bitmap mark = ReadArt("prime-mark");

        public Banner() {
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            DoubleBuffered = true;
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "D2 Survival Prime Evil";
        }

        private static Bitmap ReadArt(string name) {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (stream == null) throw new InvalidDataException("Missing installer artwork: " + name);
                // The image is copied into a new Bitmap so that it stays usable after the resource
                // stream is closed.
                using (Image image = Image.FromStream(stream)) return new Bitmap(image);
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            if (Width < 2 || Height < 2) return;
            var graphics = e.Graphics;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using (var fill = new LinearGradientBrush(ClientRectangle, Deep, Color.FromArgb(46, 22, 25), 0f))
                graphics.FillRectangle(fill, ClientRectangle);

            // The mark is larger than the banner, right-aligned and vertically centred, so its top
            // and bottom are clipped. At a height of 132 it is 200 pixels square and drawn at y =
            // -34.
            int markSize = (int)(Height * 1.52);
            using (var attr = new ImageAttributes()) {
                var matrix = new ColorMatrix();
                // Scales the alpha channel so the mark is drawn at 16 percent opacity.
                matrix.Matrix33 = 0.16f;
                attr.SetColorMatrix(matrix);
                graphics.DrawImage(mark, new Rectangle(Width - markSize, (Height - markSize) / 2, markSize, markSize),
                    0, 0, mark.Width, mark.Height, GraphicsUnit.Pixel, attr);
            }

            int margin = (int)(Height * 0.19);
            int maximumHeight = (int)(Height * 0.74);
            // Fits the logo within 74 percent of the height and 65 percent of the width while
            // keeping its aspect ratio. For a 706 by 132 banner and a 400 by 100 logo: the maximum
            // height is 97, the width is min(458, 388) = 388, and the height is 97.
            int logoWidth = Math.Min((int)(Width * 0.65), maximumHeight * logo.Width / logo.Height);
            int logoHeight = logoWidth * logo.Height / logo.Width;
            graphics.DrawImage(logo, new Rectangle(margin, (Height - logoHeight) / 2, logoWidth, logoHeight));
            // Draws a one-pixel line along the bottom edge.
            using (var hairline = new Pen(Edge)) graphics.DrawLine(hairline, 0, Height - 1, Width, Height - 1);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // The bitmaps are owned by the banner and are released with it.
                logo.Dispose();
                mark.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
