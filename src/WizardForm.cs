/*
 * Builds a fixed-size wizard window with five page panels that share one body area, and ShowPage
 * keeps exactly one of them visible by switching on an index into the page list. Next, Back and
 * Cancel in the footer drive navigation. NextClicked decides for each page whether to move on,
 * validate the server address, start the install or finish. The install runs on a worker thread
 * through Installer.Run, and its progress and log lines come back to the UI thread through a
 * Progress callback. The _installing flag is the shared guard that blocks navigation, repeated
 * installs and closing the window until the worker has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalvaLia.Setup;

// Wizard-style install window.
sealed class WizardForm : Form
{
    /// <summary>
    /// Palette shared by all pages: Brand fills the header and marks links and accents, PageText
    /// and Muted are the main and secondary text colours, Card backs the server box on the welcome
    /// page, and Success and Danger colour the finish tick and the error texts.
    /// </summary>
    private static readonly Color Brand = Color.FromArgb(58, 88, 146);
    private static readonly Color PageText = Color.FromArgb(36, 41, 51);
    private static readonly Color Muted = Color.FromArgb(96, 106, 122);
    private static readonly Color Card = Color.FromArgb(242, 245, 251);
    private static readonly Color Success = Color.FromArgb(30, 138, 76);
    private static readonly Color Danger = Color.FromArgb(186, 42, 42);

    /// <summary>
    /// The page identities. Their positions in the navigation order come from the order of the
    /// AddPage calls in the constructor, not from the enum values, and NextClicked relies on
    /// Options directly following Server.
    /// </summary>
    private enum Page { Welcome, Server, Options, Progress, Finish }

    /// <summary>
    /// Server address and code to install with. It stays null until one comes from the caller or
    /// from TryReadServer, and a null value sends the user to the Server page before any install.
    /// </summary>
    private SetupConfig? _config;
    /// <summary>
    /// True from the moment InstallAsync commits to installing until its finally block runs; while
    /// it is set, Next, Back and window closing do nothing.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Position in _pages of the panel currently shown; only ShowPage changes it.
    /// </summary>
    private int _index;
    /// <summary>
    /// Page order used for navigation. It is paired with _pagePanels, which maps each page to the
    /// panel whose visibility ShowPage toggles.
    /// </summary>
    private readonly List<Page> _pages = new();
    private readonly Dictionary<Page, Panel> _pagePanels = new();

    /// <summary>
    /// Header subtitle that shows the chosen server URL; it is updated after the Server page is
    /// accepted.
    /// </summary>
    private readonly Label _headerSub = new();

    // Pages
    private readonly TextBox _serverText = new();
    private readonly TextBox _tokenText = new();
    private readonly Label _serverError = new();
    private readonly TextBox _installDirText = new();
    /// <summary>
    /// Whether to install the protected-window input driver. It is checked by default and passed as
    /// the last InstallOptions argument.
    /// </summary>
    private readonly CheckBox _driverCheck = new();
    private readonly Label _existingLabel = new();
    private readonly Label _statusLabel = new();
    private readonly ProgressBar _progressBar = new();
    /// <summary>
    /// Read-only log of installer detail lines, filled only through AppendLog.
    /// </summary>
    private readonly TextBox _logBox = new();
    private readonly Label _errorLabel = new();
    private readonly Label _finishSummary = new();
    /// <summary>
    /// Offered only when the install result says a reboot is needed; FinishClicked reads it to
    /// decide whether to schedule a restart.
    /// </summary>
    private readonly CheckBox _rebootCheck = new();
    private readonly LinkLabel _logLink = new();

    // Footer
    private readonly Button _nextBtn = new();
    private readonly Button _backBtn = new();
    private readonly Button _cancelBtn = new();

    /// <summary>
    /// Builds the three-row layout, creates every page up front inside the body panel, and shows
    /// the Welcome page. config may be null, in which case the user must enter a server before
    /// installing.
    /// </summary>
    public WizardForm(SetupConfig? config, CommandLine cli)
    {
        _config = config;
        Text = "RalvaLia Agent 2026 Setup";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        // Dpi scaling against a 96 DPI base makes the fixed pixel positions used on every page
        // grow with the display scale, so a 150% display lays out at 1.5 times the coordinates.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(700, 520);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        DoubleBuffered = true;

        // Layout: header / page area / footer.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Header and footer rows keep fixed heights of 88 and 66 pixels and the middle row takes
        // the rest, so with a 520 pixel client area the page body gets 366 pixels at 96 DPI.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));

        var header = BuildHeader();
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var footer = BuildFooter();

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(body, 0, 1);
        layout.Controls.Add(footer, 0, 2);
        Controls.Add(layout);

        // Pages.
        var installDir = cli.InstallDir ?? Installer.DefaultInstallDir;
        // The existing version is read once from the starting folder and feeds both the welcome
        // text and the replacement notice on the options page; null means no existing install was
        // found there.
        var existing = Installer.InstalledVersion(installDir);

        var welcome = BuildWelcome(existing);
        // AddPage order fixes each page's index, so these five calls must stay in wizard order:
        // Welcome, Server, Options, Progress, Finish.
        AddPage(Page.Welcome, welcome);
        body.Controls.Add(welcome);

        var server = BuildServerPage();
        AddPage(Page.Server, server);
        body.Controls.Add(server);

        var options = BuildOptionsPage(installDir, existing);
        AddPage(Page.Options, options);
        body.Controls.Add(options);

        var progress = BuildProgressPage();
        AddPage(Page.Progress, progress);
        body.Controls.Add(progress);

        var finish = BuildFinishPage();
        AddPage(Page.Finish, finish);
        body.Controls.Add(finish);

        _headerSub.Text = _config?.ServerUrl ?? "Not configured yet";
        // This runs before the window handle exists, so ShowPage skips focusing here and OnShown
        // focuses the first page instead.
        ShowPage(0);
    }

    // --- Header ---

    private Panel BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Brand };

        var title = new Label
        {
            Text = "RalvaLia Agent 2026",
            AutoSize = true,
            Location = new Point(28, 18),
            Font = new Font("Segoe UI", 17F, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent
        };

        // Fixed width with AutoEllipsis, so a long server URL is cut off with an ellipsis instead
        // of running past the header.
        _headerSub.AutoSize = false;
        _headerSub.Location = new Point(30, 55);
        _headerSub.Size = new Size(640, 20);
        _headerSub.Font = new Font("Segoe UI", 9F);
        _headerSub.ForeColor = Color.FromArgb(214, 224, 242);
        _headerSub.BackColor = Color.Transparent;
        _headerSub.AutoEllipsis = true;

        var brandMark = new Label
        {
            Text = "PELTATO",
            AutoSize = true,
            Location = new Point(536, 22),
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            ForeColor = Color.FromArgb(180, 199, 231),
            BackColor = Color.Transparent
        };

        header.Controls.Add(title);
        header.Controls.Add(_headerSub);
        header.Controls.Add(brandMark);
        return header;
    }

    // --- Footer ---

    private Panel BuildFooter()
    {
        var footer = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(248, 249, 252) };

        var version = new Label
        {
            Text = "Setup " + SetupVersionText,
            AutoSize = true,
            Location = new Point(26, 24),
            ForeColor = Muted,
            Font = new Font("Segoe UI", 8.25F),
            BackColor = Color.Transparent
        };

        // RightToLeft flow places the first added button at the right edge, so Next sits
        // rightmost, Back to its left and Cancel leftmost.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 380,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 15, 22, 0),
            BackColor = Color.Transparent
        };
        ConfigureButton(_nextBtn, "Next >");
        ConfigureButton(_backBtn, "Back");
        ConfigureButton(_cancelBtn, "Cancel");
        buttons.Controls.Add(_nextBtn);
        buttons.Controls.Add(_backBtn);
        buttons.Controls.Add(_cancelBtn);

        footer.Controls.Add(buttons);
        footer.Controls.Add(version);

        _nextBtn.Click += (_, _) => NextClicked();
        // Back acts only when no install is running and a previous page exists. It steps back one
        // index, so from Options it lands on Server even if Welcome skipped that page.
        _backBtn.Click += (_, _) => { if (!_installing && _index > 0) ShowPage(_index - 1); };
        // Close still passes through OnFormClosing, which refuses while an install is running.
        _cancelBtn.Click += (_, _) => Close();

        return footer;
    }

    /// <summary>
    /// Gives each footer button the same 100 by 34 size and an 8 pixel left gap; the system flat
    /// style keeps the native Windows button look.
    /// </summary>
    private static void ConfigureButton(Button button, string text)
    {
        button.Text = text;
        button.Size = new Size(100, 34);
        button.Margin = new Padding(8, 0, 0, 0);
        button.FlatStyle = FlatStyle.System;
        button.UseVisualStyleBackColor = true;
    }

    // --- Pages ---

    private Panel BuildWelcome(string? existingVersion)
    {
        // Pages start hidden, and ShowPage makes only the current one visible.
        var page = NewPage();

        var title = new Label
        {
            Text = "Welcome",
            AutoSize = true,
            Location = new Point(32, 26),
            Font = new Font("Segoe UI", 17F, FontStyle.Bold),
            ForeColor = PageText
        };
        var lead = new Label
        {
            AutoSize = false,
            Location = new Point(34, 72),
            Size = new Size(620, 110),
            ForeColor = Muted,
            Font = new Font("Segoe UI", 10F),
            Text = "This will install the remote support agent on this PC, so your support technician can connect and help.\n\n" +
                   "The agent starts with Windows and is available at the sign-in screen. It can be removed at any time from Settings > Apps."
        };

        var server = new Panel { Location = new Point(34, 196), Size = new Size(620, 58), BackColor = Card };
        var serverLabel = new Label
        {
            Text = "SUPPORT SERVER",
            AutoSize = true,
            Location = new Point(14, 8),
            Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
            ForeColor = Muted
        };
        // The text is set once, when the page is built, from the configuration given to the
        // constructor.
        var serverValue = new Label
        {
            Text = _config?.ServerUrl ?? "You will enter the address on the next page",
            AutoSize = false,
            Location = new Point(14, 25),
            Size = new Size(500, 22),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Brand,
            AutoEllipsis = true
        };
        var change = new LinkLabel
        {
            Text = "Change",
            AutoSize = true,
            Location = new Point(548, 20),
            LinkColor = Brand,
            ActiveLinkColor = Brand,
            BackColor = Color.Transparent
        };
        // Jumps straight to the Server page so the address can be edited even when a configuration
        // was supplied.
        change.LinkClicked += (_, _) => ShowPage(_pages.IndexOf(Page.Server));
        server.Controls.Add(serverLabel);
        server.Controls.Add(serverValue);
        server.Controls.Add(change);

        // The wording depends on whether a version was found at the starting install folder.
        var foot = new Label
        {
            AutoSize = false,
            Location = new Point(34, 272),
            Size = new Size(620, 60),
            ForeColor = Muted,
            Font = new Font("Segoe UI", 9F),
            Text = existingVersion == null
                ? "No restart is needed unless the protected-window input driver is installed."
                : $"RalvaLia Agent {existingVersion} is already installed. Setup will update it and keep this PC's agent identity."
        };

        page.Controls.Add(title);
        page.Controls.Add(lead);
        page.Controls.Add(server);
        page.Controls.Add(foot);
        return page;
    }

    private Panel BuildServerPage()
    {
        var page = NewPage();

        var title = new Label
        {
            Text = "Connect to your support server",
            AutoSize = true,
            Location = new Point(32, 26),
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            ForeColor = PageText
        };
        var lead = new Label
        {
            AutoSize = false,
            Location = new Point(34, 66),
            Size = new Size(620, 44),
            ForeColor = Muted,
            Text = "The agent connects to this support server. Change it only if your support provider gave you a different address."
        };

        var serverLabel = new Label
        {
            Text = "Server address",
            AutoSize = true,
            Location = new Point(34, 128),
            ForeColor = PageText
        };
        _serverText.Location = new Point(34, 150);
        _serverText.Size = new Size(620, 28);
        _serverText.PlaceholderText = "https://support.example.com";
        // Prefilled from the supplied configuration, so accepting the page unchanged keeps that
        // address, subject to the validation in TryReadServer.
        _serverText.Text = _config?.ServerUrl ?? "";

        var tokenLabel = new Label
        {
            Text = "Support code (optional)",
            AutoSize = true,
            Location = new Point(34, 194),
            ForeColor = PageText
        };
        _tokenText.Location = new Point(34, 216);
        _tokenText.Size = new Size(620, 28);
        // The support code is shown in plain text rather than masked.
        _tokenText.UseSystemPasswordChar = false;
        _tokenText.Text = _config?.Token ?? "";

        // Hidden until TryReadServer fails, and then shows the reason returned by
        // SetupConfig.TryValidate.
        _serverError.AutoSize = false;
        _serverError.Location = new Point(34, 254);
        _serverError.Size = new Size(620, 38);
        _serverError.ForeColor = Danger;
        _serverError.Visible = false;

        var help = new Label
        {
            AutoSize = false,
            Location = new Point(34, 300),
            Size = new Size(620, 36),
            ForeColor = Muted,
            Font = new Font("Segoe UI", 8.25F),
            Text = "This is the RalvaLia gateway address, for example https://gateway.example/RalvaLia or http://192.168.1.10:9700."
        };

        page.Controls.Add(title);
        page.Controls.Add(lead);
        page.Controls.Add(serverLabel);
        page.Controls.Add(_serverText);
        page.Controls.Add(tokenLabel);
        page.Controls.Add(_tokenText);
        page.Controls.Add(_serverError);
        page.Controls.Add(help);
        return page;
    }

    private Panel BuildOptionsPage(string installDir, string? existingVersion)
    {
        var page = NewPage();

        var title = new Label
        {
            Text = "Ready to install",
            AutoSize = true,
            Location = new Point(32, 24),
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            ForeColor = PageText
        };
        var lead = new Label
        {
            Text = "Click Install to begin. The whole process takes a few seconds.",
            AutoSize = true,
            Location = new Point(34, 62),
            ForeColor = Muted
        };

        var dirLabel = new Label
        {
            Text = "Install location",
            AutoSize = true,
            Location = new Point(34, 100),
            ForeColor = PageText
        };
        // Starts with the folder from the command line or the installer default. InstallAsync
        // trims this text and resolves it to a full path only when Install is clicked.
        _installDirText.Location = new Point(34, 122);
        _installDirText.Size = new Size(494, 28);
        _installDirText.Text = installDir;

        var browse = new Button
        {
            Text = "Browse...",
            Location = new Point(538, 121),
            Size = new Size(116, 28),
            FlatStyle = FlatStyle.System
        };
        browse.Click += (_, _) =>
        {
            // The dialog opens at the current text when that folder exists, and otherwise at the
            // installer default.
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose where to install RalvaLia Agent",
                SelectedPath = Directory.Exists(_installDirText.Text)
                    ? _installDirText.Text
                    : Installer.DefaultInstallDir,
                ShowNewFolderButton = true
            };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // A fixed subfolder name is appended to the chosen folder, so picking C:\Tools
                // sets the field to a subfolder of C:\Tools rather than to C:\Tools itself.
                _installDirText.Text = Path.Combine(dialog.SelectedPath, "PeltaTo");
            }
        };

        var dirFoot = new Label
        {
            AutoSize = false,
            Location = new Point(34, 154),
            Size = new Size(620, 20),
            ForeColor = Muted,
            Font = new Font("Segoe UI", 8.25F),
            Text = "Installed for all users. The folder is created if it does not exist."
        };

        _driverCheck.Text = "Install protected-window input (recommended)";
        _driverCheck.AutoSize = true;
        _driverCheck.Location = new Point(34, 190);
        _driverCheck.Checked = true;
        _driverCheck.Font = new Font("Segoe UI", 10F);

        var driverNote = new Label
        {
            AutoSize = false,
            Location = new Point(56, 218),
            Size = new Size(598, 58),
            ForeColor = Muted,
            Font = new Font("Segoe UI", 8.75F),
            Text = "Lets remote keyboard and mouse reach security prompts such as Norton 360 and UAC. Windows must be restarted once after " +
                   "installation. Remote support works without it."
        };

        _existingLabel.AutoSize = false;
        _existingLabel.Location = new Point(34, 292);
        _existingLabel.Size = new Size(620, 40);
        _existingLabel.ForeColor = Brand;
        _existingLabel.Font = new Font("Segoe UI", 9F);
        // Shown only when the constructor found an installed version.
        _existingLabel.Visible = existingVersion != null;
        if (existingVersion != null)
        {
            _existingLabel.Text = $"An existing installation (version {existingVersion}) will be replaced.";
        }

        page.Controls.Add(title);
        page.Controls.Add(lead);
        page.Controls.Add(dirLabel);
        page.Controls.Add(_installDirText);
        page.Controls.Add(browse);
        page.Controls.Add(dirFoot);
        page.Controls.Add(_driverCheck);
        page.Controls.Add(driverNote);
        page.Controls.Add(_existingLabel);
        return page;
    }

    private Panel BuildProgressPage()
    {
        var page = NewPage();

        _statusLabel.AutoSize = false;
        _statusLabel.Location = new Point(32, 28);
        _statusLabel.Size = new Size(620, 26);
        _statusLabel.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
        _statusLabel.ForeColor = PageText;
        _statusLabel.Text = "Installing";

        _progressBar.Location = new Point(34, 62);
        _progressBar.Size = new Size(620, 18);
        // Continuous style with a 0 to 100 range; the progress callback clamps reported
        // percentages into this range.
        _progressBar.Style = ProgressBarStyle.Continuous;
        _progressBar.Minimum = 0;
        _progressBar.Maximum = 100;

        // A fixed-width font keeps log columns aligned, and TabStop is off so keyboard focus does
        // not land in the read-only log.
        _logBox.Location = new Point(34, 96);
        _logBox.Size = new Size(620, 216);
        _logBox.Multiline = true;
        _logBox.ReadOnly = true;
        _logBox.ScrollBars = ScrollBars.Vertical;
        _logBox.BackColor = Color.FromArgb(250, 250, 252);
        _logBox.BorderStyle = BorderStyle.FixedSingle;
        _logBox.Font = new Font("Consolas", 8.25F);
        _logBox.TabStop = false;

        // Hidden until an install throws, and then shows the exception message.
        _errorLabel.AutoSize = false;
        _errorLabel.Location = new Point(34, 320);
        _errorLabel.Size = new Size(620, 40);
        _errorLabel.ForeColor = Danger;
        _errorLabel.Visible = false;

        page.Controls.Add(_statusLabel);
        page.Controls.Add(_progressBar);
        page.Controls.Add(_logBox);
        page.Controls.Add(_errorLabel);
        return page;
    }

    private Panel BuildFinishPage()
    {
        var page = NewPage();

        var mark = new Label
        {
            Text = "✓",
            AutoSize = true,
            Location = new Point(30, 18),
            Font = new Font("Segoe UI Symbol", 30F, FontStyle.Bold),
            ForeColor = Success
        };
        var title = new Label
        {
            Text = "Installation complete",
            AutoSize = true,
            Location = new Point(90, 36),
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            ForeColor = PageText
        };

        _finishSummary.AutoSize = false;
        _finishSummary.Location = new Point(34, 96);
        _finishSummary.Size = new Size(620, 110);
        _finishSummary.ForeColor = Muted;
        _finishSummary.Font = new Font("Segoe UI", 9.5F);

        // Hidden by default; ShowFinish makes it visible and ticked only when the install result
        // asks for a reboot.
        _rebootCheck.AutoSize = false;
        _rebootCheck.Location = new Point(34, 210);
        _rebootCheck.Size = new Size(620, 48);
        _rebootCheck.Text = "Restart Windows now to activate protected-window input";
        _rebootCheck.Font = new Font("Segoe UI", 9.5F);
        _rebootCheck.Visible = false;

        _logLink.AutoSize = true;
        _logLink.Location = new Point(34, 272);
        _logLink.Text = "Open the setup log";
        _logLink.LinkColor = Brand;
        _logLink.ActiveLinkColor = Brand;
        // The link is always active; OpenSetupLog reports when no log exists.
        _logLink.LinkClicked += (_, _) => OpenSetupLog();

        var foot = new Label
        {
            AutoSize = false,
            Location = new Point(34, 298),
            Size = new Size(620, 40),
            ForeColor = Muted,
            Font = new Font("Segoe UI", 8.25F),
            Text = "You can close this window. The agent is already running and will reconnect automatically after a restart."
        };

        page.Controls.Add(mark);
        page.Controls.Add(title);
        page.Controls.Add(_finishSummary);
        page.Controls.Add(_rebootCheck);
        page.Controls.Add(_logLink);
        page.Controls.Add(foot);
        return page;
    }

    private static Panel NewPage()
    {
        return new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
    }

    /// <summary>
    /// Registers a page in navigation order and maps it to its panel. Adding the same page twice
    /// would put it in the list twice but keep only the last panel.
    /// </summary>
    private void AddPage(Page page, Panel panel)
    {
        _pages.Add(page);
        _pagePanels[page] = panel;
    }

    // --- Navigation ---

    private void ShowPage(int index)
    {
        // Out-of-range indexes are ignored, which also covers IndexOf returning -1 for a page that
        // was never added.
        if (index < 0 || index >= _pages.Count) return;
        _index = index;

        // Hides every panel except the one for the requested page.
        foreach (var entry in _pagePanels)
            entry.Value.Visible = entry.Key == _pages[index];

        var page = _pages[index];
        // Back is offered only on Server and Options. The Next label reads Install on Options and
        // Finish on Finish, and Cancel becomes Close on the Finish page.
        _backBtn.Visible = page is Page.Server or Page.Options;
        _cancelBtn.Visible = page != Page.Progress; // no cancel mid-install
        _nextBtn.Visible = page != Page.Progress;
        _nextBtn.Text = page switch
        {
            Page.Options => "Install",
            Page.Finish => "Finish",
            _ => "Next >"
        };
        _cancelBtn.Text = page == Page.Finish ? "Close" : "Cancel";
        // Enter presses the visible Next button and Escape the visible Cancel button. On the
        // Progress page both are cleared, so neither key acts during an install.
        AcceptButton = _nextBtn.Visible ? _nextBtn : null;
        CancelButton = _cancelBtn.Visible ? _cancelBtn : null;
        // Focus can only be moved once the window handle exists; calls made earlier leave focusing
        // to OnShown.
        if (IsHandleCreated) FocusCurrentPage();
    }

    private void FocusCurrentPage()
    {
        // Guards against an empty page list or a stale index.
        if (_pages.Count == 0 || _index >= _pages.Count) return;

        // The server page focuses its address box; other pages focus the Next button when it is shown.
        if (_pages[_index] == Page.Server)
        {
            _serverText.Focus();
            // Selecting the whole address lets a typed address replace the prefilled one.
            _serverText.SelectAll();
        }
        else if (_nextBtn.Visible)
        {
            _nextBtn.Focus();
        }
    }

    /// <summary>
    /// This is the first moment the form is visible, so the initial page gets focus here, since
    /// ShowPage skipped focusing in the constructor.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        FocusCurrentPage();
    }

    private void NextClicked()
    {
        // Ignores clicks, including Enter through AcceptButton, while an install runs.
        if (_installing) return;

        switch (_pages[_index])
        {
            case Page.Welcome:
                // A supplied configuration skips the Server page; without one, the user must enter
                // an address first.
                ShowPage(_config == null ? _pages.IndexOf(Page.Server) : _pages.IndexOf(Page.Options));
                break;

            case Page.Server:
                // On invalid input the page stays put, and TryReadServer has already shown the
                // reason.
                if (!TryReadServer()) return;
                _headerSub.Text = _config!.ServerUrl;
                // Moves to the next index, which is Options given the AddPage order.
                ShowPage(_index + 1);
                break;

            case Page.Options:
                // Started without awaiting so the click handler returns at once; InstallAsync
                // catches its own exceptions and reports them on the Progress page.
                _ = InstallAsync();
                break;

            case Page.Finish:
                FinishClicked();
                break;
        }
    }

    // The only place raw server input is read.
    private bool TryReadServer()
    {
        // Validation and normalising both come from SetupConfig.TryValidate. The URL it returns,
        // not the raw text, is what gets stored.
        if (!SetupConfig.TryValidate(_serverText.Text, out var serverUrl, out var reason))
        {
            _serverError.Text = reason;
            _serverError.Visible = true;
            _serverText.Focus();
            return false;
        }

        _serverError.Visible = false;
        // Replaces any supplied configuration with the entered values. The code is trimmed, so
        // whitespace-only input becomes an empty code.
        _config = new SetupConfig
        {
            ServerUrl = serverUrl,
            Token = (_tokenText.Text ?? "").Trim(),
            Source = "entered"
        };
        return true;
    }

    // --- Install ---

    private async Task InstallAsync()
    {
        // A second guard against starting twice, alongside the check in NextClicked.
        if (_installing) return;

        // Reaching this point without a configuration sends the user back to the Server page
        // instead of installing.
        if (_config == null)
        {
            ShowPage(_pages.IndexOf(Page.Server));
            return;
        }

        // A blank field falls back to the installer default folder.
        string installDir = (_installDirText.Text ?? "").Trim();
        if (installDir.Length == 0) installDir = Installer.DefaultInstallDir;
        try
        {
            // Path.GetFullPath resolves relative input against the current directory and throws on
            // malformed paths; that case ends here with a warning and no install.
            installDir = Path.GetFullPath(installDir);
        }
        catch
        {
            MessageBox.Show(this, "The install folder is not a valid path.", "RalvaLia Agent Setup",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Set before switching pages, so the Progress page, the disabled Cancel button and
        // OnFormClosing all see an install in progress.
        _installing = true;
        _logBox.Clear();
        _progressBar.Value = 0;
        _statusLabel.Text = "Preparing installation";
        _statusLabel.ForeColor = PageText;
        _errorLabel.Visible = false;
        ShowPage(_pages.IndexOf(Page.Progress));
        _cancelBtn.Enabled = false; // never abandon mid-install

        var options = new InstallOptions(
            _config.ServerUrl,
            _config.Token,
            installDir,
            _driverCheck.Checked);

        // Created on the UI thread, so Progress captures its synchronisation context and runs this
        // callback there. That lets the callback touch controls even though Installer.Run reports
        // from a worker thread.
        IProgress<InstallProgress> progress = new Progress<InstallProgress>(value =>
        {
            // A negative percent marks a log-only report: the bar and status line are left alone
            // and only the detail text is used.
            if (value.Percent >= 0)
            {
                // Out-of-range values are clamped, so a reported 120 sets the bar to 100.
                _progressBar.Value = Math.Clamp(value.Percent, _progressBar.Minimum, _progressBar.Maximum);
                if (!string.IsNullOrEmpty(value.Status)) _statusLabel.Text = value.Status;
            }
            // Blank details add nothing to the log.
            if (!string.IsNullOrWhiteSpace(value.Detail)) AppendLog(value.Detail);
        });

        try
        {
            // Installer.Run runs on the thread pool so the window stays responsive. Its log
            // callback is wrapped as a report with percent -1 and an empty status, which the
            // callback above turns into a log line only.
            var result = await Task.Run(() =>
                Installer.Run(options, progress, message =>
                    progress.Report(new InstallProgress(-1, "", message))));

            // Execution is back on the UI thread after the await, so the finish page can be filled
            // directly.
            ShowFinish(result);
        }
        catch (Exception ex)
        {
            // The full exception text, including the stack trace, goes to the setup log; the
            // window shows only its message.
            SetupLog.Write("Install failed: " + ex);
            _statusLabel.Text = "Installation failed";
            _statusLabel.ForeColor = Danger;
            _errorLabel.Text = ex.Message;
            _errorLabel.Visible = true;
            AppendLog("ERROR: " + ex.Message);
            if (SetupLog.Path != null) AppendLog("Details: " + SetupLog.Path);

            // Errors can be long; let the technician read the log.
            _nextBtn.Visible = false;
            // The Progress page stays up with only a Close button, leaving the log readable. Close
            // works once the finally block below clears _installing.
            _backBtn.Visible = false;
            _cancelBtn.Visible = true;
            _cancelBtn.Text = "Close";
            CancelButton = _cancelBtn;
            _cancelBtn.Focus();
        }
        finally
        {
            // Runs after success or failure, re-enabling Cancel and letting the window close
            // again.
            _installing = false;
            _cancelBtn.Enabled = true;
        }
    }

    /// <summary>
    /// Builds the summary from the install result and switches to the Finish page. A driver warning
    /// adds a paragraph, and RebootRequired both shows and ticks the restart option.
    /// </summary>
    private void ShowFinish(InstallResult result)
    {
        var summary = new StringBuilder();
        summary.AppendLine($"RalvaLia Agent {result.Version} is installed and running.");
        summary.AppendLine();
        summary.AppendLine("Install folder: " + result.InstallDir);
        summary.AppendLine("The agent starts automatically with Windows, so support can connect");
        summary.Append("even before anyone signs in.");

        if (result.DriverWarning)
        {
            summary.AppendLine();
            summary.AppendLine();
            summary.Append("Protected-window input could not be installed. Remote support still works; ");
            summary.Append("some security prompts may ignore remote input.");
        }

        _finishSummary.Text = summary.ToString();
        _rebootCheck.Visible = result.RebootRequired;
        _rebootCheck.Checked = result.RebootRequired;
        ShowPage(_pages.IndexOf(Page.Finish));
    }

    /// <summary>
    /// Schedules a restart only when the restart option is both shown and ticked, then closes the
    /// window whether or not scheduling worked.
    /// </summary>
    private void FinishClicked()
    {
        if (_rebootCheck.Visible && _rebootCheck.Checked)
        {
            try
            {
                // shutdown.exe /r /t 10 asks Windows to restart after a 10 second delay and shows
                // the quoted text as the reason. UseShellExecute false with CreateNoWindow keeps a
                // console window from appearing.
                Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 10 /c \"RalvaLia Agent setup\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                // shutdown /a aborts a pending shutdown during the delay, which is why the message
                // names it.
                MessageBox.Show(this,
                    "Windows will restart in 10 seconds to activate protected-window input.\n\n" +
                    "To cancel the restart, run:  shutdown /a",
                    "RalvaLia Agent Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Windows could not be restarted automatically. Restart it yourself to activate " +
                                      "protected-window input.\n\n" + ex.Message,
                    "RalvaLia Agent Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Reached on every path, including after a failed restart attempt.
        Close();
    }

    /// <summary>
    /// Appends one line to the install log, clearing the log first once it holds more than 200000
    /// characters so the text box does not grow without limit.
    /// </summary>
    private void AppendLog(string message)
    {
        if (_logBox.TextLength > 200000) _logBox.Clear();
        // The separator goes before a line only when text already exists, so the log never starts
        // with a blank line.
        if (_logBox.TextLength > 0) _logBox.AppendText(Environment.NewLine);
        _logBox.AppendText(message);
        // Moving the caret to the end and scrolling keeps the newest line in view.
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.ScrollToCaret();
    }

    /// <summary>
    /// Opens the setup log in Notepad when the file exists. A missing log, or a failure to start
    /// Notepad, is shown in a message box instead.
    /// </summary>
    private void OpenSetupLog()
    {
        try
        {
            // The path is quoted so that a folder name with spaces reaches Notepad as one
            // argument.
            if (SetupLog.Path != null && File.Exists(SetupLog.Path))
                Process.Start(new ProcessStartInfo("notepad.exe", $"\"{SetupLog.Path}\"") { UseShellExecute = true });
            else
                MessageBox.Show(this, "No log file has been written yet.", "RalvaLia Agent Setup",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "RalvaLia Agent Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static string SetupVersionText
    {
        get
        {
            // Trim the +commit part of an informational version so the footer reads cleanly.
            string version = Application.ProductVersion;
            // For example, "1.4.0+abc123" becomes "1.4.0"; a version without '+' is returned
            // whole.
            int plus = version.IndexOf('+');
            return plus < 0 ? version : version[..plus];
        }
    }

    // Never allow the window to be closed mid-install (the Cancel button is also disabled there).
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling the closing event keeps the window open. This covers the title bar close
        // button and Alt+F4 as well as calls to Close.
        if (_installing)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }
}
