/*
 * Builds the fixed-size launcher window, reads its settings from an embedded XML resource, and
 * runs the verify, repair and play actions. Each action button goes through Work, which checks the
 * game folder with GameFolder, saves it, and runs an Updater on a thread-pool task while Toggle
 * disables the inputs. Progress comes back from that task through Report, which throttles it and
 * hands it to the UI thread with BeginInvoke. Work, the Cancel button and the closing handler
 * share the busy flag and the cancellation source, so only one operation runs at a time and the
 * window will not close while one is running.
 */
namespace LifLauncher {

using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

public sealed class MainWindow : Form
{
    readonly Color gold = Color.FromArgb(205, 165, 100);
    readonly Color muted = Color.FromArgb(161, 173, 179);
    readonly TextBox directory = new TextBox();
    readonly Label status = new Label();
    readonly Label detail = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button verify;
    readonly Button download;
    readonly Button play;
    readonly Button browse;
    readonly Button paste;
    readonly Button cancelButton;
    /// <summary>
    /// Set once in the constructor from the config attributes. When an attribute is missing, its
    /// fallback value is used instead.
    /// </summary>
    readonly string settingsDir, configName, ftp, metadataFtp, user, website, publicKey, discord, ftpPassword;
    readonly bool tls;
    /// <summary>
    /// Non-null only while Work is running. The Cancel handler checks for null, so a click outside
    /// an operation does nothing.
    /// </summary>
    CancellationTokenSource cancellation;
    bool busy;
    /// <summary>
    /// Stopwatch timestamp of the last report that Report passed on. Work resets it to 0 so the
    /// first report of each run is never throttled.
    /// </summary>
    long lastReport;

    public MainWindow()
    {
        // Reads the embedded config. Each read below uses the null result of a missing attribute
        // to pick its fallback value.
        XElement c = Files.Xml(Files.Utf8.GetBytes(Program.Resource("launcher.config.xml"))).Root;
        configName = (string)c.Attribute("name") ?? "MivoRa";
        ftp = (string)c.Attribute("ftp");
        metadataFtp = (string)c.Attribute("metadataFtp") ?? ftp;
        // The explicit bool? cast yields null for a missing attribute, so TLS stays on unless the
        // config turns it off.
        tls = ((bool?)c.Attribute("tls")) ?? true;
        user = (string)c.Attribute("user") ?? "anonymous";
        // The password falls back to testPassword and then to an empty string. Work depends on the
        // empty value to choose the anonymous secret.
        ftpPassword = (string)c.Attribute("password") ?? (string)c.Attribute("testPassword") ?? "";
        website = (string)c.Attribute("website") ?? "https://mivora.example";
        publicKey = Program.Resource("release-public.xml");
        discord = (string)c.Attribute("discord") ?? "https://discord.gg/INVITE_CODE";
        settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivoRa");
        Text = configName + " • Launcher";
        ClientSize = new Size(1080, 720);
        // Setting both limits to the current size, together with the fixed border, locks the
        // window at 1080x720. OnPaintBackground's hard-coded coordinates depend on that size.
        MinimumSize = MaximumSize = Size;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        ForeColor = Color.FromArgb(233, 235, 230);
        BackColor = Color.FromArgb(17, 25, 30);
        DoubleBuffered = true;
        // The executable's own icon is also drawn in the header by OnPaintBackground.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        AddLabel(configName, 86, 26, 450, 30, 17, gold, FontStyle.Bold);
        AddLabel("LAUNCHER  /  MODPACK", 42, 62, 600, 22, 9, muted, FontStyle.Regular);
        Button serverBtn = MakeButton("SERVER WEBSITE  ↗", 842, 28, 198, 38, false);
        // Opens the link only if it parses as an absolute https URI. Any other value is ignored
        // without a message.
        serverBtn.Click += (_,__) => { Uri u; if (Uri.TryCreate(website, UriKind.Absolute, out u) && u.Scheme == "https") Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); };
        Button discordBtn = MakeButton("DISCORD", 696, 28, 132, 38, false);
        // Makes a 20x20 copy because the stream and the full-size bitmap are disposed when the
        // using blocks end.
        using (Stream icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("discord.png"))
        using (Bitmap bitmap = new Bitmap(icon)) discordBtn.Image = new Bitmap(bitmap, 20, 20);
        discordBtn.ImageAlign = ContentAlignment.MiddleLeft;
        discordBtn.TextAlign = ContentAlignment.MiddleRight;
        discordBtn.Padding = new Padding(8, 0, 8, 0);
        discordBtn.BackColor = Color.FromArgb(88, 101, 242);
        discordBtn.FlatAppearance.BorderColor = discordBtn.BackColor;
        discordBtn.Click += (_,__) => { Uri u; if (Uri.TryCreate(discord, UriKind.Absolute, out u) && u.Scheme == "https") Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); };
        Button aboutBtn = MakeButton("ABOUT", 582, 28, 100, 38, false);
        // Builds the text from the executable's version resource, so it changes with the build
        // metadata and not with the config.
        aboutBtn.Click += (_,__) => { FileVersionInfo info = FileVersionInfo.GetVersionInfo(Application.ExecutablePath); MessageBox.Show(this, info.ProductName + "\nVersion " + info.FileVersion + "\nPublisher: " + info.CompanyName + "\n\n" + info.Comments + "\n\n" + info.LegalCopyright, "About " + configName, MessageBoxButtons.OK, MessageBoxIcon.Information); };
        AddLabel("YOUR WORLD. YOUR STORY.", 44, 133, 730, 25, 10, gold, FontStyle.Bold);
        AddLabel("Return to the frontier.", 40, 169, 790, 68, 34, Color.FromArgb(246, 238, 218), FontStyle.Bold);
        AddLabel("One modpack. A shared world. Ready when you are.", 44, 244, 850, 30, 13, Color.FromArgb(193, 200, 195), FontStyle.Regular);
        AddLabel("01  VERIFY FILES     /     02  GET THE MODPACK     /     03  ENTER THE WORLD", 44, 326, 940, 28, 9, gold, FontStyle.Bold);
        AddLabel("WHERE IS YOUR GAME INSTALLED?", 44, 402, 950, 24, 12, ForeColor, FontStyle.Bold);
        AddLabel("Paste the game folder path or select yo_cm_client.exe. You only need to do this once.", 44, 432, 992, 23, 10, muted, FontStyle.Regular);
        Panel pathBox = new Panel { BackColor = Color.FromArgb(29, 40, 47), Padding = new Padding(12, 10, 12, 8) };
        pathBox.SetBounds(44, 463, 710, 43); Controls.Add(pathBox);
        directory.Dock = DockStyle.Fill; directory.BackColor = pathBox.BackColor; directory.ForeColor = ForeColor; directory.BorderStyle = BorderStyle.None; directory.Font = new Font("Segoe UI", 11F);
        pathBox.Controls.Add(directory);
        paste = MakeButton("PASTE PATH", 766, 463, 130, 43, false);
        // The clipboard can be unavailable when another process holds it, so any failure becomes a
        // status hint. The caret is moved to the end of the pasted path.
        paste.Click += (_,__) => { try { if (Clipboard.ContainsText()) { directory.Text = Clipboard.GetText().Trim(); directory.Focus(); directory.SelectionStart = directory.TextLength; } else { status.Text = "Copy your game folder path, then click Paste path."; } } catch (Exception) { status.Text = "Clipboard unavailable. Paste the path with Ctrl+V."; } };
        browse = MakeButton("BROWSE...", 908, 463, 130, 43, false);
        // Stores the folder of the chosen executable. GameFolder accepts either the folder or the
        // exe path.
        browse.Click += (_,__) => { using (OpenFileDialog dialog = new OpenFileDialog { Title = "Select your Life is Feudal game executable", Filter = "Life is Feudal client|yo_cm_client.exe", CheckFileExists = true }) if (dialog.ShowDialog(this) == DialogResult.OK) directory.Text = Path.GetDirectoryName(dialog.FileName); };
        status.SetBounds(44, 531, 992, 25); status.Font = new Font("Segoe UI", 11F, FontStyle.Bold); status.Text = "Choose your game folder and check the latest modpack.";
        Controls.Add(status);
        progress.SetBounds(44, 567, 992, 7); progress.Style = ProgressBarStyle.Continuous; Controls.Add(progress);
        detail.SetBounds(44, 582, 992, 24); detail.ForeColor = muted; detail.Font = new Font("Segoe UI", 9F); detail.Text = "Backups before every replacement • File integrity verification"; Controls.Add(detail);
        verify = MakeButton("VERIFY FILES", 44, 622, 210, 48, false);
        download = MakeButton("DOWNLOAD / REPAIR", 268, 622, 252, 48, false);
        cancelButton = MakeButton("CANCEL", 534, 622, 148, 48, false); cancelButton.Enabled = false;
        play = MakeButton("PLAY GAME   →", 702, 622, 334, 48, true);
        // The three main buttons share Work: (install, launch) is (false, false) to verify, (true,
        // false) to repair and (false, true) to play.
        verify.Click += async (_,__) => await Work(false, false);
        download.Click += async (_,__) => await Work(true, false);
        play.Click += async (_,__) => await Work(false, true);
        // Only signals the token. Work's finally block resets the UI and disposes the source.
        cancelButton.Click += (_,__) => { if (cancellation != null) cancellation.Cancel(); };
        // Closing is refused while busy because the background task still uses this form through
        // Report.
        FormClosing += (sender, e) => { if (busy) { e.Cancel = true; status.Text = "Cancel the update and wait for it to finish before closing."; } };
        string settings = Path.Combine(settingsDir, "game-path.txt");
        // Restores the last saved path without checking it. Checking happens in GameFolder when an
        // action starts.
        if (File.Exists(settings)) directory.Text = File.ReadAllText(settings);
    }

    void AddLabel(string text, int x, int y, int w, int h, float size, Color color, FontStyle style)
    {
        Label label = new Label { Text = text, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Segoe UI", size, style) };
        label.SetBounds(x, y, w, h); Controls.Add(label);
    }

    Button MakeButton(string text, int x, int y, int w, int h, bool primary)
    {
        Button button = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = primary ? gold : Color.FromArgb(27, 38, 44), ForeColor = primary ? Color.FromArgb(25, 29, 28) : ForeColor, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderColor = primary ? gold : Color.FromArgb(63, 77, 82);
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(227, 186, 120) : Color.FromArgb(43, 55, 62);
        button.SetBounds(x, y, w, h); Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Work calls this after GameFolder has written the normalized path back into the text box, so
    /// the saved value is the resolved folder.
    /// </summary>
    void SaveSettings()
    {
        Directory.CreateDirectory(settingsDir);
        File.WriteAllText(Path.Combine(settingsDir, "game-path.txt"), directory.Text.Trim());
    }

    internal static string GameFolder(string value)
    {
        string folder = value.Trim().Trim('"');
        if (folder.Length == 0)
            throw new IOException("Paste your game folder path or click Browse.");
        Uri uri;
        if (Uri.TryCreate(folder, UriKind.Absolute, out uri))
        {
            if (!uri.IsFile)
                throw new IOException("Use the local game folder path, not a website or download link.");
            folder = uri.LocalPath;
        }
        folder = Path.GetFullPath(folder);
        if (Path.GetFileName(folder).Equals("yo_cm_client.exe", StringComparison.OrdinalIgnoreCase))
            folder = Path.GetDirectoryName(folder);
        if (!File.Exists(Path.Combine(folder, "yo_cm_client.exe")))
            throw new IOException("Game not found here. Select the folder containing yo_cm_client.exe.");
        return folder;
    }

    private async System.Threading.Tasks.Task Work(bool install, bool launch)
    {
        // Re-entry guard for clicks that arrive before Toggle disables the buttons.
        if (busy) return;
        string game;
        // Writing the result back shows the user the resolved folder and is what SaveSettings
        // stores.
        try { game = GameFolder(directory.Text); directory.Text = game; }
        catch (Exception error) { status.Text = error.Message; directory.Focus(); return; }
        // An anonymous login with no configured password sends "launcher@" as the secret.
        // Otherwise the configured password is sent unchanged.
        string secret = user == "anonymous" && ftpPassword.Length == 0 ? "launcher@" : ftpPassword;
        // Only repair asks for confirmation. Declining returns before any state is changed, so
        // nothing needs resetting.
        if (install && MessageBox.Show(this, "The launcher will download the server modpack and replace managed game files.\nEvery replaced file will first be backed up in .lif-launcher\\backups.\n\nContinue?", "Modpack update", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            return;
        // This state is set before the try block, and the finally block below is the only place
        // that undoes it.
        busy = true;
        lastReport = 0L;
        cancellation = new CancellationTokenSource();
        Toggle(false);
        // The background lambda captures these locals instead of reading fields.
        string endpoint = ftp;
        CancellationToken token = cancellation.Token;
        try
        {
            SaveSettings();
            // The update runs off the UI thread. The await resumes on the UI thread, so the status
            // and MessageBox calls after it can touch controls directly.
            await System.Threading.Tasks.Task.Run(() => {
                using (Program.OperationLog log = new Program.OperationLog(launch ? "play" : install ? "repair" : "verify"))
                {
                    DirectorySource source = new DirectorySource(endpoint, tls, user, secret);
                    // Each progress message goes both to the operation log and to the throttled UI
                    // Report.
                    using (Updater updater = new Updater(game, source, publicKey, delegate(string s, int p) { log.Report(s, p); Report(s, p); }))
                    {
                        try
                        {
                            if (launch)
                            {
                                // If CheckLaunch throws, the client is never started and the outer
                                // catch reports the failure.
                                updater.CheckLaunch(token);
                                Process.Start(new ProcessStartInfo(Path.Combine(game, "yo_cm_client.exe")) { WorkingDirectory = game, UseShellExecute = true });
                            }
                            else updater.Run(install, token);
                            // Logged only when no exception occurred. The inner catch logs the
                            // exception type and rethrows, so the UI catch still sees the original
                            // exception.
                            log.Report("Operation completed.", 100);
                        }
                        catch (Exception error) { log.Report("Operation stopped: " + error.GetType().Name, -1); throw; }
                    }
                }
            });
            // Verify and repair leave the last message from Report in the status label.
            if (launch) status.Text = "The game has been launched.";
        }
        catch (Exception error)
        {
            // The token state separates a user cancellation from a real failure. The warning
            // dialog is shown only for failures.
            status.Text = token.IsCancellationRequested ? "Operation cancelled. Review the recovery report if an error occurred." : "Operation stopped — review the details.";
            string reason = Program.ErrorReport(error, game);
            if (!token.IsCancellationRequested) MessageBox.Show(this, reason, "Operation could not be completed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            detail.Text = "No update was confirmed. Review the error details and retry.";
        }
        finally { busy = false; progress.Style = ProgressBarStyle.Continuous; cancellation.Dispose(); cancellation = null; Toggle(true); }
    }

    /// <summary>
    /// Every input follows the enabled flag, and Cancel takes the opposite state, so during an
    /// operation Cancel is the only active button.
    /// </summary>
    void Toggle(bool enabled)
    {
        verify.Enabled = download.Enabled = play.Enabled = browse.Enabled = paste.Enabled = directory.Enabled = enabled;
        cancelButton.Enabled = !enabled;
    }

    /// <summary>
    /// Called from the worker thread. Reports with a percent from 0 to 99 are dropped if they
    /// arrive within a tenth of a second of the last one. With a frequency of 10,000,000 ticks per
    /// second, a 40% report 0.05 s after the previous one is skipped. Negative and 100+ values
    /// always pass, so the connecting state and the final state are never lost.
    /// </summary>
    void Report(string message, int percent)
    {
        // BeginInvoke needs a live window handle, so reports that arrive after disposal are
        // dropped.
        if (IsDisposed) return;
        long now = Stopwatch.GetTimestamp();
        if (percent >= 0 && percent < 100 && lastReport != 0L && now - lastReport < Stopwatch.Frequency / 10L) return;
        lastReport = now;
        // BeginInvoke queues the update without waiting, so the worker is never blocked by the UI.
        BeginInvoke((Action)(() => {
            status.Text = message;
            // A negative percent means the progress is unknown. The bar then shows a marquee and
            // its value is clamped to 0, and a value over 100 is clamped to 100.
            progress.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            progress.Value = Math.Max(0, Math.Min(100, percent));
            detail.Text = (percent < 0 ? "Connecting..." : percent + "%") + "  •  Original file backups are kept on disk";
        }));
    }

    /// <summary>
    /// Paints the header scene under the controls on every background paint. The labels have
    /// transparent backgrounds, so the scene shows through them.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (Icon != null) g.DrawIcon(Icon, new Rectangle(42, 25, 34, 34));
        using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(0,100,1080,280), Color.FromArgb(35,55,62), Color.FromArgb(18,29,33), 90))
            g.FillRectangle(brush, 0, 100, 1080, 280);
        using (SolidBrush sun = new SolidBrush(Color.FromArgb(115,189,181,147))) g.FillEllipse(sun, 867, 127, 89, 89);
        using (SolidBrush mountain = new SolidBrush(Color.FromArgb(28,51,58))) g.FillPolygon(mountain, new Point[] {new Point(400,380),new Point(615,195),new Point(713,274),new Point(794,197),new Point(1000,370),new Point(1080,288),new Point(1080,380)});
        // Draws 16 tree triangles 35 px apart, starting at x 590. Their tops cycle through 274,
        // 287, 300 and 313 by i%4. The last tree, at x 1115, falls mostly outside the window and
        // is clipped.
        using (SolidBrush forest = new SolidBrush(Color.FromArgb(19,36,40)))
            for (int i=0;i<16;i++){int x=590+i*35;int top=274+((i%4)*13);g.FillPolygon(forest,new Point[]{new Point(x,top),new Point(x-22,367),new Point(x+22,367)});}
        using (SolidBrush castle = new SolidBrush(Color.FromArgb(13,25,30))) {
            g.FillRectangle(castle, 822, 254, 175, 126); g.FillRectangle(castle, 813, 222, 37, 158); g.FillRectangle(castle, 966, 227, 40, 153); g.FillRectangle(castle, 875, 196, 46, 184);
            // Draws battlements every 18 px from x 813 up to 1003.
            for (int i=813;i<1008;i+=18) g.FillRectangle(castle, i, 246, 10, 20);
            g.FillPolygon(castle, new Point[] {new Point(869,196),new Point(898,163),new Point(927,196)});
        }
        using (SolidBrush banner = new SolidBrush(Color.FromArgb(154,120,66))) { g.FillRectangle(banner,891,220,8,19); g.FillRectangle(banner,981,254,6,14); }
        // Draws a horizontal fade from alpha 130 at the left to 0 at the right, which darkens the
        // scene behind the headline text.
        using (LinearGradientBrush overlay = new LinearGradientBrush(new Rectangle(0,100,1080,280), Color.FromArgb(130,17,25,30), Color.FromArgb(0,17,25,30), 0F)) g.FillRectangle(overlay,0,100,1080,280);
        // Draws the divider lines at y 389 and 689, which frame the path and action area.
        using (Pen line = new Pen(Color.FromArgb(66,80,82))) { g.DrawLine(line,42,389,1038,389); g.DrawLine(line,42,689,1038,689); }
    }
}

}
