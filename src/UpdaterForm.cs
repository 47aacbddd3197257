/*
 * Shows a borderless, seasonally themed launcher window that brings a local game folder in line
 * with a remote file server and then starts the game. Once the window is shown, it first compares
 * its own version with a remote version file. If the remote one is newer, it downloads its
 * replacement, checks the hash, swaps the executable through a temporary batch script and closes.
 * Otherwise it downloads a manifest and a checksum list, re-downloads every listed file whose
 * local hash differs, and hands the processed paths to the manifest's delete step. Every request
 * goes through one helper that retries the same path on the fallback host. Labels and the progress
 * bar are set directly from async code that resumes on the UI thread, and failures go to a per-run
 * temp log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GardaTra;

public class UpdaterForm : Form
{
    /// <summary>
    /// Appends one timestamped line to this run's log file and swallows any I/O error, so logging
    /// can never abort an update or the launcher.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            File.AppendAllText(
                LogPath,
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
    /// <summary>
    /// Root for every download; the UPDATER_BASE_URL environment variable overrides the built-in
    /// value, and every request URL must start with this value plus a slash.
    /// </summary>
    private readonly string BASE_URL =
        Environment.GetEnvironmentVariable("UPDATER_BASE_URL") ??
        "https://starfall.example/files";
    /// <summary>
    /// Host that replaces the BASE_URL prefix when a primary request fails; it can be overridden
    /// through UPDATER_FALLBACK_URL.
    /// </summary>
    private readonly string FALLBACK_URL =
        Environment.GetEnvironmentVariable("UPDATER_FALLBACK_URL") ??
        "http://203.0.113.10/files";

    private const string GAME_EXE =
        "ragexe.exe";


    /// <summary>
    /// Design size of the layout: every control position and size below is written in these pixels
    /// and scaled down later if the screen is smaller.
    /// </summary>
    private const int DESIGN_WIDTH = 1536;
    private const int DESIGN_HEIGHT = 1024;

    /// <summary>
    /// Parsed as a System.Version and compared with the remote version file; it is also shown in
    /// the corner label.
    /// </summary>
    private const string UPDATER_VERSION = "1.0.5";

    private const string UPDATER_VERSION_FILE =
        "updater_version.txt";

    private const string UPDATER_REMOTE_EXE =
        "Starfall Saga.exe";
    private readonly string BaseDirectory = AppContext.BaseDirectory;

    /// <summary>
    /// Replaced with the manifest's file list when the game update runs.
    /// </summary>
    private List<UpdateFile> files =
        new();

    /// <summary>
    /// A new GUID in the name gives each launcher run its own log file in the temp folder.
    /// </summary>
    private readonly string LogPath =
        Path.Combine(
            Path.GetTempPath(),
            $"StarfallUpdater-{Guid.NewGuid():N}.log");

    private ProgressBar progressBar;

    private Label statusLabel;

    private Label fileLabel;

    private Label percentLabel;
    private Label versionLabel;

    private Label playButton;

    private Label closeButton;
    private Label windowCloseButton;
    private Label minimizeButton;

    private ComboBox themeSelector;
    private string currentSeasonTheme = "Default";

    /// <summary>
    /// The update work is attached to Shown, not run here, so the window is already visible while
    /// progress is reported. The self-update runs first, and the game update runs only when no
    /// launcher replacement was started.
    /// </summary>
    public UpdaterForm()
    {
        InitializeUI();

        Shown += async (_, _) =>
        {
            if (!await CheckForSelfUpdateAsync())
            {
                await StartUpdaterAsync();
            }
        };
    }

    private void InitializeUI()
    {
        Text = "Starfall Saga";
        ShowIcon = true;
        ShowInTaskbar = true;
        // Uses the executable's own embedded icon for the title and taskbar, since the window has
        // no border of its own.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // Automatic DPI scaling is off; FitLauncherToScreen does all resizing itself, from the
        // design coordinates.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(
            DESIGN_WIDTH,
            DESIGN_HEIGHT);

        StartPosition =
            FormStartPosition.CenterScreen;

        // With no border or control box, the window can only be closed, minimized and moved
        // through the label hit areas and the mouse-down drag handler below.
        FormBorderStyle =
            FormBorderStyle.None;

        ControlBox = false;
        MaximizeBox = false;
        MinimizeBox = false;

        BackColor =
            Color.FromArgb(5, 15, 28);

        // Theme Management
        currentSeasonTheme = GetSeasonTheme(DateTime.Now);
        // The background image is set before any control exists, because ApplyTheme only touches
        // the form's BackgroundImage.
        ApplyTheme(currentSeasonTheme);

        // Status Label - Above progress bar
        statusLabel = new Label
        {
            Text = "Checking for updates...",
            ForeColor = Color.FromArgb(245, 210, 130),
            BackColor = Color.Transparent,
            Font = new Font("Georgia", 17f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(420, 635)
        };

        // File status - Above status label
        fileLabel = new Label
        {
            Text = "",
            ForeColor = Color.WhiteSmoke,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 11f),
            AutoSize = false,
            Location = new Point(355, 555),
            Size = new Size(930, 35)
        };

        // Progress Bar - Bottom part
        progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Style = ProgressBarStyle.Continuous,
            Location = new Point(280, 742),
            Size = new Size(975, 35)
        };

        // Percentage Label
        percentLabel = new Label
        {
            Text = "0%",
            ForeColor = Color.FromArgb(
                245,
                210,
                130),

            BackColor = Color.Transparent,

            Font = new Font(
                "Georgia",
                15,
                FontStyle.Bold),

            AutoSize = false,

            TextAlign =
                ContentAlignment.MiddleCenter,

            Location = new Point(
                690,
                780),

            Size = new Size(
                130,
                35)
        };

        // Like the other text-less transparent labels below, this is only a clickable region over
        // the background image. It starts disabled and is enabled only after a successful update.
        playButton = new Label
        {
            Text = "",
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            Location = new Point(835, 810),
            Size = new Size(205, 62),
            Enabled = false
        };

        // Enabled is checked again here, so no click can start the game while an update is still
        // running or after one has failed.
        playButton.Click += (_, _) =>
        {
            if (playButton.Enabled)
            {
                LaunchGame();
            }
        };

        closeButton = new Label
        {
            Text = "",
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            Location = new Point(1100, 800),
            Size = new Size(165, 82)
        };

        closeButton.Click += (_, _) =>
        {
            Close();
        };

        windowCloseButton = new Label
        {
            Text = "",
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            Location = new Point(1435, 18),
            Size = new Size(70, 60)
        };
        windowCloseButton.Click += (_, _) => Close();

        minimizeButton = new Label
        {
            Text = "",
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            Location = new Point(1370, 18),
            Size = new Size(60, 60)
        };
        // Minimizing only changes WindowState; the form keeps running, and so does any download in
        // progress.
        minimizeButton.Click += (_, _) =>
            WindowState = FormWindowState.Minimized;
        // Updater version
        versionLabel = new Label
        {
            Text = UPDATER_VERSION,
            ForeColor = Color.FromArgb(190, 190, 190),
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 8f),
            AutoSize = true,
            Location = new Point(
                18,
                ClientSize.Height - 28)
        };

        // Theme Selector - Top Left
        themeSelector = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 10),
            Location = new Point(18, 78),
            Size = new Size(180, 32),
            BackColor = Color.FromArgb(20, 28, 42),
            ForeColor = Color.White
        };
        // The item strings must match the names returned by GetSeasonTheme and handled in
        // GetThemeFilename; an unknown name falls back to the default image.
        themeSelector.Items.AddRange(new object[] {
            "Current Season", "Default", "Spring", "Summer", "Autumn", "Halloween", "Christmas", "Winter"
        });
        // SelectedIndex is set before the handler is attached, so this does not re-apply a theme
        // at startup.
        themeSelector.SelectedIndex = 0;
        // "Current Season" maps back to the theme computed from today's date at startup; any other
        // item is applied by its own name.
        themeSelector.SelectedIndexChanged += (_, _) =>
        {
            if (themeSelector.SelectedItem is not string selected) return;

            if (selected == "Current Season")
                ApplyTheme(currentSeasonTheme);
            else
                ApplyTheme(selected);
        };

        Controls.Add(statusLabel);
        Controls.Add(fileLabel);
        Controls.Add(progressBar);
        Controls.Add(percentLabel);
        Controls.Add(playButton);
        Controls.Add(closeButton);
        Controls.Add(minimizeButton);
        Controls.Add(windowCloseButton);
        Controls.Add(versionLabel);
        Controls.Add(themeSelector);
        // Puts the selector on top of the z-order among the form's controls.
        themeSelector.BringToFront();
        MouseDown += LauncherMouseDown;
        // Must run after every control is added, because only the form's Controls collection is
        // scaled.
        FitLauncherToScreen();
    }

    /// <summary>
    /// Shrinks the whole layout uniformly when the design size does not fit the working area of the
    /// screen under the cursor; it never enlarges it.
    /// </summary>
    private void FitLauncherToScreen()
    {
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        // A 16-pixel margin is kept, and clamping to 1 prevents a zero or negative size.
        int availableWidth = Math.Max(1, screen.Width - 16);
        int availableHeight = Math.Max(1, screen.Height - 16);
        // The smaller of the width and height ratios keeps the aspect ratio. For example, a
        // 1366×728 working area gives 1350/1536≈0.879 and 712/1024≈0.695, so the scale is 0.695
        // and the window becomes 1068×712.
        float scale = Math.Min(1f,
            Math.Min(availableWidth / (float)DESIGN_WIDTH,
                availableHeight / (float)DESIGN_HEIGHT));
        // At full size, nothing is moved and the image is zoomed.
        if (scale >= 0.999f)
        {
            BackgroundImageLayout = ImageLayout.Zoom;
            return;
        }

        // Layout is suspended so that moving many controls does not relayout after each one.
        SuspendLayout();
        foreach (Control control in Controls)
        {
            ScaleControl(control, scale);
        }

        ClientSize = new Size(
            (int)Math.Round(DESIGN_WIDTH * scale),
            (int)Math.Round(DESIGN_HEIGHT * scale));
        BackgroundImageLayout = ImageLayout.Stretch;
        ResumeLayout(true);
        CenterToScreen();
    }

    /// <summary>
    /// Scales a control's bounds and font by the same factor and recurses into its children. Width
    /// and height never drop below 1 pixel, and the font never drops below 6 points.
    /// </summary>
    private static void ScaleControl(Control control, float scale)
    {
        control.Bounds = new Rectangle(
            (int)Math.Round(control.Left * scale),
            (int)Math.Round(control.Top * scale),
            Math.Max(1, (int)Math.Round(control.Width * scale)),
            Math.Max(1, (int)Math.Round(control.Height * scale)));
        float fontSize = Math.Max(6f, control.Font.Size * scale);
        control.Font = new Font(control.Font.FontFamily, fontSize,
            control.Font.Style);
        foreach (Control child in control.Controls)
        {
            ScaleControl(child, scale);
        }
    }

    // =====================================================
    // SEASONAL THEMES
    // =====================================================

    private string GetSeasonTheme(DateTime date)
    {
        // Maps the date to month×100+day, so 25 December becomes 1225 and 5 January becomes 105,
        // and the ranges can be compared as plain integers.
        int month = date.Month;
        int day = date.Day;
        int monthDay = month * 100 + day;

        // Winter spans the year boundary, so it is checked with OR and comes first. The Christmas
        // range then stops at 1227, just before Winter starts.
        if (monthDay >= 1228 || monthDay <= 120) return "Winter";
        // Dates outside every range, such as 1 March (301), fall through to "Default"; 31 October
        // (1031) falls into Halloween.
        if (monthDay >= 1201 && monthDay <= 1227) return "Christmas";
        if (monthDay >= 1014 && monthDay <= 1107) return "Halloween";
        if (monthDay >= 322 && monthDay <= 412) return "Spring";
        if (monthDay >= 615 && monthDay <= 715) return "Summer";
        if (monthDay >= 915 && monthDay <= 1006) return "Autumn";

        return "Default";
    }

    private string GetThemeFilename(string theme)
    {
        return theme switch
        {
            "Spring" => "StarfallLauncher-spring.png",
            "Summer" => "StarfallLauncher-summer.png",
            "Autumn" => "StarfallLauncher-autumn.png",
            "Halloween" => "StarfallLauncher-halloween.png",
            "Christmas" => "StarfallLauncher-xmas.png",
            "Winter" => "StarfallLauncher-winter.png",
            _ => "StarfallLauncher.png"
        };
    }

    /// <summary>
    /// Loads the theme image from the Assets folder beside the executable and falls back to the
    /// default image. If even that is missing, it shows a warning and keeps the current background.
    /// </summary>
    private void ApplyTheme(string theme)
    {
        string filename = GetThemeFilename(theme);
        string imagePath = Path.Combine(BaseDirectory, "Assets", filename);

        if (!File.Exists(imagePath))
        {
            string defaultPath = Path.Combine(BaseDirectory, "Assets", "StarfallLauncher.png");
            if (!File.Exists(defaultPath))
            {
                MessageBox.Show(
                    $"Launcher background was not found:\n\n{defaultPath}",
                    "Starfall Saga",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            else
            {
                imagePath = defaultPath;
            }
        }

        var oldImage = BackgroundImage;

        // The image is copied into a new Bitmap and the loaded one is disposed, so the file on
        // disk is not kept open after the switch.
        using (var img = Image.FromFile(imagePath))
        {
            BackgroundImage = new Bitmap(img);
            // Stretch is used when FitLauncherToScreen has shrunk the window, and Zoom is used at
            // design size, matching the layout that method chose.
            BackgroundImageLayout = ClientSize.Width !=
                        DESIGN_WIDTH ||
                ClientSize.Height !=
                        DESIGN_HEIGHT
                    ? ImageLayout.Stretch
                    : ImageLayout.Zoom;

            // The previous background is disposed only after the new one is assigned, so the form
            // never paints a disposed image.
            oldImage?.Dispose();
            Invalidate();
        }
    }

    /// <summary>
    /// Handles a left button press on the form's background. It releases the mouse capture and then
    /// sends message 161 with wParam 2 to the form's own handle; the header block below ties this
    /// to window dragging.
    /// </summary>
    private void LauncherMouseDown(
        object? sender,
        MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        ReleaseCapture();
        SendMessage(
            Handle,
            161,
            new IntPtr(2),
            IntPtr.Zero);
    }

    /// <summary>
    /// Returns true only when a verified new launcher has been downloaded and the replacement
    /// script started, which makes the form close. Any exception, including a failed request or an
    /// unparsable version, is logged and returns false, so the game update still runs.
    /// </summary>
    private async Task<bool> CheckForSelfUpdateAsync()
    {
        try
        {
            statusLabel.Text =
                "Checking launcher version...";

            fileLabel.Text = "";

            using HttpClient client = new();
            client.Timeout = TimeSpan.FromSeconds(30);

            // The current Unix time in the query makes each request URL different, so caches are
            // not asked for an earlier copy.
            string remoteVersionUrl =
                $"{BASE_URL}/{UPDATER_VERSION_FILE}" +
                $"?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            string remoteText = (await GetTextWithFallbackAsync(
                client, remoteVersionUrl)).Trim();

            if (!Version.TryParse(
                UPDATER_VERSION,
                out Version? localVersion))
            {
                throw new Exception(
                    $"Invalid local updater version: {UPDATER_VERSION}");
            }

            if (!Version.TryParse(
                remoteText,
                out Version? remoteVersion))
            {
                throw new Exception(
                    $"Invalid remote updater version: {remoteText}");
            }

            // System.Version compares each part as a number, so a remote "1.0.10" is newer than
            // the local "1.0.5", while an equal or older version skips the update.
            if (remoteVersion <= localVersion)
            {
                return false;
            }

            statusLabel.Text =
                $"Updating launcher to v{remoteVersion}...";

            fileLabel.Text =
                UPDATER_REMOTE_EXE;

            string currentExe =
                Application.ExecutablePath;

            // The new launcher is downloaded next to the running one with a ".new" suffix. Any
            // leftover file from an earlier attempt is deleted first.
            string newExe =
                currentExe + ".new";

            if (File.Exists(newExe))
            {
                File.Delete(newExe);
            }

            string updaterDownloadUrl =
                $"{BASE_URL}/" +
                $"{Uri.EscapeDataString(UPDATER_REMOTE_EXE)}" +
                $"?v={remoteVersion}";

            await DownloadFileAsync(
                updaterDownloadUrl,
                newExe,
                showProgress: true);

            // An empty or missing download is rejected before hashing.
            if (!File.Exists(newExe) ||
                new FileInfo(newExe).Length == 0)
            {
                throw new Exception(
                    "The new updater executable was not downloaded correctly.");
            }

            // The checksum list goes to a separate temp file, which the finally block deletes
            // whether or not the download or parsing succeeds.
            string checksumFile =
                Path.GetTempFileName();

            string? remoteHash;

            try
            {
                await DownloadFileAsync(
                    $"{BASE_URL}/checksums.txt?t={Guid.NewGuid():N}",
                    checksumFile,
                    false);

                // The lookup key is the remote executable name; a name absent from the list leaves
                // remoteHash null.
                LoadChecksums(checksumFile).TryGetValue(
                    UPDATER_REMOTE_EXE,
                    out remoteHash);
            }
            finally
            {
                File.Delete(checksumFile);
            }

            // A missing entry counts the same as a mismatch: the downloaded file is deleted and
            // the self-update is abandoned.
            if (remoteHash == null ||
                !CalculateMD5(newExe).Equals(
                    remoteHash,
                    StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(newExe);

                throw new Exception(
                    "Checksum verification failed for " +
                    UPDATER_REMOTE_EXE);
            }

            // Once the script is started, the running process only has to exit.
            StartSelfReplacement(currentExe, newExe);

            return true;
        }
        catch (Exception ex)
        {
            Log($"Self-update check failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Writes and starts a hidden batch script. Every second it retries moving the new executable
    /// over the old one, starts the replaced executable from its folder once the move succeeds, and
    /// then deletes itself.
    /// </summary>
    private void StartSelfReplacement(
        string currentExe,
        string newExe)
    {
        string script = Path.Combine(
            Path.GetTempPath(),
            $"StarfallSelfUpdate_{Guid.NewGuid():N}.bat");

        // If the executable path has no directory part, the base directory is used instead.
        string workingDirectory =
            Path.GetDirectoryName(currentExe) ??
            BaseDirectory;

        // Percent signs in paths are doubled so that batch variable expansion leaves them
        // unchanged. The move keeps failing, and so keeps looping, while the running executable is
        // still locked.
        string batch =
            "@echo off\r\n" +
            "setlocal\r\n" +
            $"set \"OLD_EXE={currentExe.Replace("%", "%%")}\"\r\n" +
            $"set \"NEW_EXE={newExe.Replace("%", "%%")}\"\r\n" +
            $"set \"WORK_DIR={workingDirectory.Replace("%", "%%")}\"\r\n" +
            ":wait_for_exit\r\n" +
            "timeout /t 1 /nobreak >nul\r\n" +
            "move /Y \"%NEW_EXE%\" \"%OLD_EXE%\" >nul 2>&1\r\n" +
            "if errorlevel 1 goto wait_for_exit\r\n" +
            "start \"\" /D \"%WORK_DIR%\" \"%OLD_EXE%\"\r\n" +
            "del \"%~f0\"\r\n";

        // The script is written as ASCII, so any non-ASCII character in a path is not kept.
        File.WriteAllText(
            script,
            batch,
            Encoding.ASCII);

        Process.Start(new ProcessStartInfo
        {
            FileName = script,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });

        // Close is posted instead of called, so the current async handler finishes before the form
        // closes and the process releases its executable.
        BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Downloads the manifest and the checksum list into a per-run temp folder. It checks or
    /// downloads each listed file in order, then runs the manifest's deletions with the paths that
    /// were processed. The first failing file stops the loop, skips the deletion step and shows the
    /// error with the log path.
    /// </summary>
    private async Task StartUpdaterAsync()
    {
        string controlDirectory = Path.Combine(
            Path.GetTempPath(),
            $"StarfallUpdate-{Guid.NewGuid():N}");
        Log($"Launcher {UPDATER_VERSION}; " +
            $"game directory: {BaseDirectory}");
        Log($"Executable: {Environment.ProcessPath}");
        try
        {
            playButton.Enabled = false;

            statusLabel.Text =
                "Downloading manifest and checksums...";

            fileLabel.Text = "";
            // The control folder name includes a new GUID, so parallel runs cannot share control
            // files.
            Directory.CreateDirectory(controlDirectory);

            string manifestFile = Path.Combine(
                controlDirectory,
                "tortero_manifest.txt");

            string checksumFile = Path.Combine(
                controlDirectory,
                "tortero_checksums.txt");

            // Manifest and checksums are fetched separately, each with a fresh GUID query.
            await DownloadFileAsync(
                $"{BASE_URL}/manifest.txt?t={Guid.NewGuid():N}",
                manifestFile,
                false);

            await DownloadFileAsync(
                $"{BASE_URL}/checksums.txt?t={Guid.NewGuid():N}",
                checksumFile,
                false);

            if (!File.Exists(manifestFile) ||
                !File.Exists(checksumFile))
            {
                throw new Exception(
                    "Could not download update control files.");
            }

            // UpdateManifest is given the base directory along with the manifest file; its
            // download list, file deletes and directory deletes are used below.
            UpdateManifest manifest =
                UpdateManifest.Load(
                    manifestFile,
                    BaseDirectory);
            Log("Manifest MD5: " + CalculateMD5(manifestFile));

            files = manifest.Files;

            // The set compares paths case-insensitively. It is filled only with paths that
            // finished checking or downloading, and is then passed to ApplyDeletes.
            var verified = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

            Log($"Manifest: {files.Count} downloads, " +
                $"{manifest.Deletes.Count} file deletions, " +
                $"{manifest.DirectoryDeletes.Count} directory deletions");

            var remoteHashes =
                LoadChecksums(checksumFile);

            int totalFiles = files.Count;
            int currentFile = 0;

            foreach (UpdateFile file in files)
            {
                currentFile++;
                // UpdateManifest.Resolve turns the manifest's local path into the on-disk path
                // against the base directory. Missing parent folders are created before the file
                // is written.
                string localPath =
                    UpdateManifest.Resolve(
                        BaseDirectory,
                        file.LocalPath);
                string? parent =
                    Path.GetDirectoryName(localPath);

                if (!string.IsNullOrEmpty(parent) &&
                    !Directory.Exists(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // This throws on a missing checksum or a hash mismatch, which ends the whole
                // update.
                await CheckAndUpdateFileAsync(
                    file,
                    localPath,
                    remoteHashes,
                    currentFile,
                    totalFiles);

                verified.Add(localPath);
            }

            statusLabel.Text =
                "Removing obsolete files...";

            // Each message from the delete step is shown in the file label and also logged.
            manifest.ApplyDeletes(
                BaseDirectory,
                verified,
                message =>
                {
                    fileLabel.Text = message;
                    Log(message);
                });

            Log("Update complete; cleanup finished.");

            progressBar.Style =
                ProgressBarStyle.Continuous;

            progressBar.Value = 100;

            percentLabel.Text = "100%";

            statusLabel.Text =
                "Update complete.";

            fileLabel.Text =
                "Your client is ready to play.";

            playButton.Enabled = true;
            // An alpha of 80 gives the transparent play hit area a faint tint over the background,
            // showing that it is now active.
            playButton.BackColor =
                Color.FromArgb(80, 0, 120, 255);
        }
        catch (Exception ex)
        {
            Log($"Update failed: {ex}");
            statusLabel.Text =
                "Update failed.";

            fileLabel.Text =
                ex.Message;

            MessageBox.Show(
                ex.Message
                + "\n\nDiagnostic log: " + LogPath,
                "Starfall Saga Updater",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Cleanup runs after success and after failure. Directory.Delete here is not
            // recursive, so the folder is removed only if it is empty.
            try
            {
                File.Delete(Path.Combine(
                    controlDirectory,
                    "tortero_manifest.txt"));
                File.Delete(Path.Combine(
                    controlDirectory,
                    "tortero_checksums.txt"));
                if (Directory.Exists(controlDirectory))
                    Directory.Delete(controlDirectory);
            }
            catch (Exception ex)
            {
                Log("Temporary file cleanup failed: " +
                    ex.Message);
            }
        }
    }

    /// <summary>
    /// Makes one file match its listed checksum. An existing file with a matching MD5 is kept.
    /// Otherwise the file is downloaded to a side file, verified, and only then moved over the old
    /// file, so a failed or corrupt download never replaces a working file.
    /// </summary>
    private async Task CheckAndUpdateFileAsync(
        UpdateFile file,
        string localPath,
        Dictionary<string, string>
            remoteHashes,
        int currentFile,
        int totalFiles)
    {
        // A file with no checksum entry fails before anything on disk is touched.
        if (!remoteHashes.TryGetValue(
            file.RemoteName,
            out string? remoteHash))
        {
            throw new Exception(
                "No checksum found for " + file.RemoteName);
        }

        bool needsDownload = true;

        statusLabel.Text =
            $"Checking file {currentFile} of {totalFiles}";

        fileLabel.Text = file.RemoteName;

        // CalculateMD5 returns lowercase hex, and the comparison ignores case, so an uppercase
        // hash in the checksum list still matches.
        if (File.Exists(localPath))
        {
            string localHash =
                CalculateMD5(localPath);

            if (localHash.Equals(
                remoteHash,
                StringComparison.OrdinalIgnoreCase))
            {
                needsDownload = false;
            }
        }

        if (!needsDownload)
        {
            progressBar.Style =
                ProgressBarStyle.Continuous;

            progressBar.Value = 100;

            percentLabel.Text = "100%";

            fileLabel.Text =
                file.RemoteName + "  [UP TO DATE]";

            // The short pause leaves the "[UP TO DATE]" line on screen briefly before the next
            // file.
            await Task.Delay(150);

            return;
        }

        statusLabel.Text =
            "Downloading " +
            $"({currentFile}/{totalFiles}): " +
            file.RemoteName;

        fileLabel.Text =
            "Connecting to server...";

        progressBar.Style =
            ProgressBarStyle.Continuous;

        progressBar.Value = 0;

        percentLabel.Text = "0%";

        string downloadUrl =
            BASE_URL + "/" +
            Uri.EscapeDataString(file.RemoteName);

        // Downloads go to localPath plus ".download"; a leftover from an interrupted run is
        // deleted first.
        string tempFile =
            localPath + ".download";

        if (File.Exists(tempFile))
        {
            File.Delete(tempFile);
        }

        await DownloadFileAsync(
            downloadUrl,
            tempFile,
            true);

        fileLabel.Text =
            "Verifying checksum...";

        string downloadedHash =
            CalculateMD5(tempFile);

        // On a mismatch, the side file is deleted and the exception stops the update, leaving the
        // existing local file untouched.
        if (!downloadedHash.Equals(
            remoteHash,
            StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tempFile);

            throw new Exception(
                "Checksum verification failed for " +
                file.RemoteName);
        }

        if (File.Exists(localPath))
        {
            File.Delete(localPath);
        }

        // The old file is deleted first so the move has a free target.
        File.Move(tempFile, localPath);

        progressBar.Style =
            ProgressBarStyle.Continuous;

        progressBar.Value = 100;

        percentLabel.Text = "100%";
    }

    /// <summary>
    /// Gets a successful response, with headers only, for a URL under BASE_URL. The same path is
    /// tried on FALLBACK_URL when the primary request fails. The caller owns and must dispose the
    /// returned response.
    /// </summary>
    private async Task<HttpResponseMessage>
        GetResponseWithFallbackAsync(
        HttpClient client,
        string url)
    {
        // Only URLs under BASE_URL can be rewritten, so anything else is rejected instead of being
        // sent.
        if (!url.StartsWith(
            BASE_URL + "/",
            StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Unexpected update URL.",
                nameof(url));
        }

        // Keeps everything after the base, including the query. For example, BASE_URL +
        // "/manifest.txt?t=abc" becomes FALLBACK_URL + "/manifest.txt?t=abc".
        string ipUrl = FALLBACK_URL +
            url.Substring(BASE_URL.Length);
        string[] endpoints = { url, ipUrl };
        foreach (string endpoint in endpoints)
        {
            try
            {
                // Each endpoint gets its own 30-second limit for the headers. The token is
                // disposed once GetAsync returns, so it does not limit reading the body.
                using var timeout =
                    new CancellationTokenSource(
                        TimeSpan.FromSeconds(30));
                HttpResponseMessage response =
                    await client.GetAsync(
                        endpoint,
                        HttpCompletionOption.ResponseHeadersRead,
                        timeout.Token);
                // A non-success status is turned into an HttpRequestException inside the try, so
                // an HTTP error on the primary host also falls through to the fallback.
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }
                var status = response.StatusCode;
                response.Dispose();
                throw new HttpRequestException(
                    $"Update server returned HTTP {(int)status}.",
                    null);
            }
            catch (Exception ex)
                when (endpoint == url &&
                    (ex is HttpRequestException ||
                     ex is OperationCanceledException))
            {
                // The filter catches only primary-host failures, so an error from the fallback
                // endpoint propagates to the caller.
                Log("Primary update request failed; retrying IP fallback: " +
                    ex.Message);
            }
        }
        throw new InvalidOperationException("No update endpoint available.");
    }

    /// <summary>
    /// Returns the whole response body as text; reading the body has its own 30-second limit,
    /// separate from the one for the headers.
    /// </summary>
    private async Task<string> GetTextWithFallbackAsync(
        HttpClient client,
        string url)
    {
        using HttpResponseMessage response =
            await GetResponseWithFallbackAsync(client, url);
        using var timeout = new CancellationTokenSource(
            TimeSpan.FromSeconds(30));
        return await response.Content.ReadAsStringAsync(timeout.Token);
    }

    /// <summary>
    /// Streams a URL to a file, overwriting it, and optionally shows progress. Each call creates
    /// its own client with a 30-minute overall timeout and a no-cache request header.
    /// </summary>
    private async Task DownloadFileAsync(
        string url,
        string destination,
        bool showProgress)
    {
        using HttpClient client = new();

        client.Timeout =
            TimeSpan.FromMinutes(30);

        client.DefaultRequestHeaders.CacheControl =
            new CacheControlHeaderValue
            {
                NoCache = true
            };

        using var response =
            await GetResponseWithFallbackAsync(client, url);

        response.EnsureSuccessStatusCode();

        // ContentLength can be null, for example with chunked responses; the loop then switches
        // the bar to marquee mode.
        long? totalBytes =
            response.Content.Headers.ContentLength;

        using var input =
            await response.Content.ReadAsStreamAsync();

        using var output = new FileStream(
            destination,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None);

        // Reads in 80 KB blocks and updates the UI after each block.
        byte[] buffer = new byte[81920];

        long downloaded = 0;

        int read;

        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            await output.WriteAsync(
                buffer.AsMemory(0, read));

            downloaded += read;

            if (showProgress &&
                totalBytes != null &&
                totalBytes.Value > 0)
            {
                // Multiplying before dividing keeps integer precision. For example, 5,000,000 of
                // 20,000,000 bytes gives 500,000,000/20,000,000 = 25%.
                int percent =
                    (int)((downloaded * 100) /
                    totalBytes.Value);

                percent = Math.Clamp(
                    percent,
                    0,
                    100);

                progressBar.Style =
                    ProgressBarStyle.Continuous;

                progressBar.Value = percent;

                percentLabel.Text =
                    $"{percent}%";
            }
            else if (showProgress)
            {
                // If Content-Length is unavailable, show
                // downloaded size instead of faking percentages.
                progressBar.Style =
                    ProgressBarStyle.Marquee;

                // Integer division rounds down to whole megabytes: 3,500,000 bytes gives 3417 KB
                // and then "3 MB".
                percentLabel.Text =
                    $"{downloaded / 1024 / 1024} MB";
            }
        }

        // The bar is reset to continuous so the next caller starts from a normal state.
        progressBar.Style =
            ProgressBarStyle.Continuous;
    }

    /// <summary>
    /// Parses lines of the form "hash whitespace name" into a name-to-hash map whose keys ignore
    /// case. Blank lines, lines starting with '#', lines with no whitespace, and hashes that are
    /// not exactly 32 characters are skipped. A later line for the same name overwrites an earlier
    /// one.
    /// </summary>
    private Dictionary<string, string>
        LoadChecksums(string checksumFile)
    {
        var result =
            new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

        string[] lines =
            File.ReadAllLines(checksumFile);

        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();

            if (string.IsNullOrWhiteSpace(line))
                continue;

            if (line.StartsWith("#"))
                continue;

            // Splitting into at most two parts at the first run of whitespace keeps spaces inside
            // file names. For example, a 32-character hash, two spaces and "My File.dat" gives the
            // key "My File.dat".
            string[] parts =
                new Regex(@"\s+").Split(line, 2);

            if (parts.Length < 2)
                continue;

            string hash = parts[0].Trim();

            string remoteName =
                parts[^1].Trim();

            if (hash.Length == 32)
            {
                result[remoteName] = hash;
            }
        }

        return result;
    }

    /// <summary>
    /// Hashes the whole file as a stream and returns 32 lowercase hex characters, the form
    /// LoadChecksums accepts.
    /// </summary>
    private string CalculateMD5(string filename)
    {
        using var md5 = MD5.Create();

        using var stream =
            File.OpenRead(filename);

        byte[] hash =
            md5.ComputeHash(stream);

        return Convert.ToHexString(hash)
            .ToLowerInvariant();
    }
    

        // ==========================================
        // WINDOW DRAGGING SUPPORT
        // ==========================================

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// This pair is used only by LauncherMouseDown, which releases the mouse capture before
        /// sending the message to the form's own handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(
            IntPtr hWnd,
            int Msg,
            IntPtr wParam,
            IntPtr lParam);
        // ==========================================
        // LAUNCH GAME
        // =====================================================

    private void LaunchGame()
    {
        // The game executable is looked up beside the launcher, in the same base directory that
        // was just updated.
        string exe =
            Path.Combine(
                BaseDirectory,
                GAME_EXE);

        if (!File.Exists(exe))
        {
            MessageBox.Show(
                "Game executable not found:\n\n" +
                exe,
                "Starfall Saga",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return;
        }

        try
        {
            // The game is started with the base directory as its working directory; the launcher
            // closes only if the start call succeeds.
            Process.Start(
                new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory =
                        BaseDirectory,
                    UseShellExecute = true
                });

            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Could not start Ragnarok Online",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
