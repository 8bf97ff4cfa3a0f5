/*
 * A Windows Forms control panel that starts a local Node shard process, shows its live telemetry,
 * manages two kinds of keys on a central backend, and downloads and installs shard updates. The
 * constructor builds three tabs and loads settings from an INI file under local app data. It then
 * starts UI timers for a 3-second telemetry poll against the shard's loopback /debug endpoint, a
 * 30-second secret-hide window and a 6-hour update check. Each network call runs on a thread-pool
 * thread behind an Interlocked in-flight flag, and its result returns to the UI thread through
 * BeginInvoke. The shard token on the setup tab is the bearer credential for both the central key
 * endpoints and the local debug endpoint. An update is applied by a generated PowerShell script
 * that waits for this process to exit before it runs the downloaded installer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CynoVik.Shard {
    internal sealed class ShardControlForm : Form {
        /// <summary>
        /// Fallback central backend address. CentralUrlValue and CentralRequest use it whenever the
        /// URL box is empty after trimming spaces and trailing slashes.
        /// </summary>
        private const string DefaultCentralUrl = "https://central.example";
        /// <summary>
        /// Default update channel base URL. DownloadShardUpdate replaces it with an environment
        /// variable's value when that variable is set and not blank.
        /// </summary>
        private const string DefaultShardDownloadsBaseUrl = "https://central.example/downloads/shards";
        /// <summary>
        /// The installer file name is also the stem of the channel's companion files: appending
        /// ".version" and ".sha256" gives the other two URLs.
        /// </summary>
        private const string WindowsShardInstallerFileName = "CynoVikWindowsShardSetup.exe";
        /// <summary>
        /// Timeout for the local /debug poll, kept below the 3000 ms refresh interval so a request
        /// normally ends before the next tick. A slower request only makes later ticks skip while
        /// the in-flight flag is set.
        /// </summary>
        private const int DebugRequestTimeoutMs = 1500;
        /// <summary>
        /// Per-request limit for update channel downloads, applied both to the whole request and to
        /// each stream read.
        /// </summary>
        private const int UpdateRequestTimeoutMs = 20000;

        /// <summary>
        /// Theme palette shared by every builder below. Status labels also use accent for success,
        /// danger for errors and muted for neutral messages.
        /// </summary>
        private readonly Color bg = Color.FromArgb(16, 18, 22);
        private readonly Color panel = Color.FromArgb(24, 34, 45);
        private readonly Color text = Color.FromArgb(238, 242, 246);
        private readonly Color muted = Color.FromArgb(167, 176, 189);
        private readonly Color accent = Color.FromArgb(64, 208, 163);
        private readonly Color danger = Color.FromArgb(255, 107, 107);

        private TextBox centralUrlBox;
        private TextBox tokenBox;
        private TextBox publicUrlBox;
        private TextBox udpVoiceUrlBox;
        private TextBox portBox;
        private TextBox nodePathBox;
        private TextBox rootBox;
        private Label statusLabel;
        private Label summaryLabel;
        private Label shardVersionLabel;
        private RichTextBox logBox;
        private Form logWindow;
        private RichTextBox poppedLogBox;
        private ListView userList;
        /// <summary>
        /// The shard child process. It is null before any start, after a failed start and after
        /// StopShard. Readers of HasExited treat null, or an exception from the call, as offline.
        /// </summary>
        private Process shardProcess;
        private System.Windows.Forms.Timer refreshTimer;
        /// <summary>
        /// One timer serves both key tabs. It is started when a secret is shown, and when it fires
        /// it clears both secret panels.
        /// </summary>
        private System.Windows.Forms.Timer keySecretHideTimer;
        private System.Windows.Forms.Timer shardUpdateTimer;
        /// <summary>
        /// These 0/1 flags are swapped with Interlocked.Exchange so that only one telemetry poll,
        /// one update check and one key request can run at a time. Each flag is reset on the UI
        /// thread when its result is applied.
        /// </summary>
        private int debugRefreshInFlight;
        private int shardUpdateRequestInFlight;
        private CheckBox autoUpdateShardCheck;
        private Label shardUpdateStatusLabel;
        private Button installUpdateButton;
        /// <summary>
        /// Set only by an update check that found and downloaded a newer version. An empty path
        /// means nothing is waiting. StopShard and the Install button read these values.
        /// </summary>
        private string pendingUpdateInstallerPath = "";
        private string pendingUpdateVersion = "";

        private TabControl mainTabs;
        private TextBox apiKeyNameBox;
        private TextBox apiKeyExpiryBox;
        private TextBox apiKeySecretBox;
        private Panel apiKeySecretPanel;
        private Label apiKeyStatusLabel;
        private ListView apiKeyList;
        private int keyRequestInFlight;
        /// <summary>
        /// Maps each scope name to its checkbox on the API tab. BuildApiTab fills it and
        /// SelectedScopes reads it.
        /// </summary>
        private readonly Dictionary<string, CheckBox> apiScopeChecks = new Dictionary<string, CheckBox>();
        private TextBox serviceKeyNameBox;
        private TextBox serviceKeyExpiryBox;
        private TextBox serviceKeyIpAllowBox;
        private TextBox serviceKeySecretBox;
        private Panel serviceKeySecretPanel;
        private Label serviceKeyStatusLabel;
        private ListView serviceKeyList;
        private readonly Dictionary<string, CheckBox> serviceScopeChecks = new Dictionary<string, CheckBox>();
        /// <summary>
        /// This order sets both the checkbox grid layout and the order of scopes in the create
        /// request body.
        /// </summary>
        private static readonly string[] ApiScopeOrder = new[] {
            "read:status", "read:roster", "read:roster:roles", "read:assignments",
            "write:assignments", "write:nets", "write:archive", "write:operation",
            "manage:features", "write:rules", "write:presets", "write:acars",
            "write:clients", "read:events", "read:metrics", "read:audit", "read:uri",
            "write:uri", "write:uri:org-link", "manage:uri"
        };
        /// <summary>
        /// Same list as ApiScopeOrder with listen:voice first. On the service tab that scope is
        /// always checked and its checkbox is disabled.
        /// </summary>
        private static readonly string[] ServiceScopeOrder = new[] {
            "listen:voice", "read:status", "read:roster", "read:roster:roles",
            "read:assignments", "write:assignments", "write:nets", "write:archive",
            "write:operation", "manage:features", "write:rules", "write:presets",
            "write:acars", "write:clients", "read:events", "read:metrics", "read:audit",
            "read:uri", "write:uri", "write:uri:org-link", "manage:uri"
        };

        public ShardControlForm() {
            // Sets the TLS protocols before any request is made. CentralRequest calls this again
            // before each central call.
            EnsureModernTls();
            Text = "CynoVik Dedicated Shard";
            MinimumSize = new Size(1120, 780);
            Size = new Size(1240, 860);
            BackColor = bg;
            ForeColor = text;
            Font = new Font("Segoe UI", 9F);

            // The controls must exist before LoadSettings fills them. LoadSettings also refreshes
            // the version label at its end, so the next call repeats that step once more.
            BuildUi();
            LoadSettings();
            UpdateShardVersionLabel();

            // Windows Forms timers tick on the UI thread, so their handlers can touch controls
            // directly. RefreshDebug moves the HTTP call itself onto the thread pool.
            refreshTimer = new System.Windows.Forms.Timer();
            refreshTimer.Interval = 3000;
            refreshTimer.Tick += delegate { RefreshDebug(); };
            refreshTimer.Start();

            // This timer is created but not started here. ShowApiKeySecret and
            // ShowServiceKeySecret start it, and HideKeySecrets stops it.
            keySecretHideTimer = new System.Windows.Forms.Timer();
            keySecretHideTimer.Interval = 30000;
            keySecretHideTimer.Tick += delegate { HideKeySecrets("API key hidden after 30 seconds."); };

            shardUpdateTimer = new System.Windows.Forms.Timer();
            // 6 * 60 * 60 * 1000 = 21,600,000 ms, or six hours. A tick only checks when the
            // auto-install box is ticked, and it passes autoInstall = true.
            shardUpdateTimer.Interval = 6 * 60 * 60 * 1000;
            shardUpdateTimer.Tick += delegate {
                if (autoUpdateShardCheck != null && autoUpdateShardCheck.Checked) CheckForShardUpdate(true);
            };
            shardUpdateTimer.Start();
            // Shown fires after the window handle exists. CheckForShardUpdate posts its result
            // only when IsHandleCreated is true, so the first automatic check runs here and not in
            // the constructor.
            Shown += delegate {
                if (autoUpdateShardCheck != null && autoUpdateShardCheck.Checked) CheckForShardUpdate(true);
            };
        }

        /// <summary>
        /// Settings are saved before the shard is killed. Passing false keeps StopShard from
        /// launching a pending installer, which would call Close again while the form is already
        /// closing. Stopping the timers keeps them from ticking during teardown.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            SaveSettings();
            StopShard(false);
            if (keySecretHideTimer != null) keySecretHideTimer.Stop();
            if (shardUpdateTimer != null) shardUpdateTimer.Stop();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The version label is placed by absolute coordinates in the bottom-right corner, so it
        /// has to be moved on every resize.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            PositionShardVersionLabel();
        }

        private void BuildUi() {
            DoubleBuffered = true;
            // The control tab's grid has a fixed 112 px header row, a 355 px setup card, a users
            // card that takes the remaining height, and a 160 px log card.
            var outer = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 4, ColumnCount = 1, BackColor = bg };
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 355));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));

            // The outer grid goes onto the first tab page. Its children are added further down,
            // after the grid is already on the page.
            mainTabs = BuildTabHost();
            var controlPage = NewTabPage("Shard Control");
            controlPage.Controls.Add(outer);
            mainTabs.TabPages.Add(controlPage);
            var apiPage = NewTabPage("Advanced API Integration");
            BuildApiTab(apiPage);
            mainTabs.TabPages.Add(apiPage);
            var servicePage = NewTabPage("Service Listener Keys");
            BuildServiceKeyTab(servicePage);
            mainTabs.TabPages.Add(servicePage);
            Controls.Add(mainTabs);

            // Selecting a key tab reloads its list, but only when a token has been entered, so no
            // request is sent without a bearer value.
            mainTabs.SelectedIndexChanged += delegate {
                if (mainTabs.SelectedTab == apiPage && tokenBox != null && tokenBox.Text.Trim().Length > 0) RefreshApiKeys();
                if (mainTabs.SelectedTab == servicePage && tokenBox != null && tokenBox.Text.Trim().Length > 0) RefreshServiceKeys();
            };

            // This label is added to the form itself, not to a tab, and brought to the front so it
            // floats above every tab page. PositionShardVersionLabel sets where it sits.
            shardVersionLabel = new Label {
                AutoSize = true,
                BackColor = bg,
                ForeColor = muted,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.BottomRight
            };
            Controls.Add(shardVersionLabel);
            shardVersionLabel.BringToFront();

            var header = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(18, 27, 38),
                Padding = new Padding(20, 14, 20, 14),
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 12)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
            outer.Controls.Add(header, 0, 0);

            var title = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            title.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            title.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            title.Controls.Add(EyebrowLabel("CYNOVIK"), 0, 0);
            title.Controls.Add(HeaderTitle("Dedicated Shard Control"), 0, 1);
            header.Controls.Add(title, 0, 0);

            var statusPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
            statusPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            statusLabel = HeaderStatusLabel("OFFLINE");
            statusPanel.Controls.Add(statusLabel, 0, 0);
            header.Controls.Add(statusPanel, 1, 0);

            var setupCard = Card();
            setupCard.RowCount = 4;
            setupCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            setupCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            setupCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            setupCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            setupCard.Margin = new Padding(0, 0, 0, 12);
            outer.Controls.Add(setupCard, 0, 1);
            setupCard.Controls.Add(SectionHeader("Shard Setup", "IP-based dedicated server routing. Use the public address players can reach from outside your LAN."), 0, 0);

            // Four columns hold label, field, label, field. Fields that need the full width span
            // three columns.
            var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 6 };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            for (int i = 0; i < 6; i++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            setupCard.Controls.Add(form, 0, 1);

            AddLabel(form, "Central backend", 0, 0);
            centralUrlBox = Field(DefaultCentralUrl);
            form.Controls.Add(centralUrlBox, 1, 0);
            AddLabel(form, "Shard port", 2, 0);
            portBox = Field("8787");
            form.Controls.Add(portBox, 3, 0);

            AddLabel(form, "Shard token", 0, 1);
            tokenBox = Field("");
            tokenBox.UseSystemPasswordChar = true;
            form.Controls.Add(tokenBox, 1, 1);
            form.SetColumnSpan(tokenBox, 3);

            AddLabel(form, "Public address", 0, 2);
            publicUrlBox = Field("");
            form.Controls.Add(publicUrlBox, 1, 2);
            form.SetColumnSpan(publicUrlBox, 3);

            AddLabel(form, "UDP override", 0, 3);
            udpVoiceUrlBox = Field("");
            form.Controls.Add(udpVoiceUrlBox, 1, 3);
            form.SetColumnSpan(udpVoiceUrlBox, 2);
            form.Controls.Add(ValueLabel("Usually blank. UDP voice uses the same public IP and port."), 3, 3);

            AddLabel(form, "Runtime folder", 0, 4);
            // The initial value is the detected project root. LoadSettings replaces it when a
            // saved value exists.
            rootBox = Field(DetectProjectRoot());
            form.Controls.Add(rootBox, 1, 4);
            form.SetColumnSpan(rootBox, 2);
            var browseButton = Button("Browse", delegate { BrowseRoot(); });
            browseButton.Margin = new Padding(0, 0, 10, 0);
            form.Controls.Add(browseButton, 3, 4);

            AddLabel(form, "Node runtime", 0, 5);
            // The Node path is detected against the same root. LoadSettings detects it again if
            // the saved value is blank or just "node".
            nodePathBox = Field(DetectNodePath(DetectProjectRoot()));
            form.Controls.Add(nodePathBox, 1, 5);
            form.SetColumnSpan(nodePathBox, 3);

            var buttonRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            buttonRow.Controls.Add(Button("Detect Public IP", delegate { FillPublicIpUrl(); }), 0, 0);
            buttonRow.Controls.Add(Button("Save Configuration", delegate { SaveSettings(); AppendLog("Settings saved."); }), 1, 0);
            buttonRow.Controls.Add(Button("Start Shard", delegate { StartShard(); }), 2, 0);
            buttonRow.Controls.Add(Button("Stop Shard", delegate { StopShard(); }), 3, 0);
            setupCard.Controls.Add(buttonRow, 0, 2);

            var updatePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1 };
            updatePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235));
            updatePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            updatePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            updatePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            updatePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
            autoUpdateShardCheck = new CheckBox {
                Dock = DockStyle.Fill,
                Text = "Auto-install when offline",
                Checked = false,
                ForeColor = text,
                BackColor = panel,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 4, 8, 4)
            };
            // Each toggle is written to the INI at once, so the next launch restores the same
            // auto-install choice.
            autoUpdateShardCheck.CheckedChanged += delegate { SaveSettings(); };
            shardUpdateStatusLabel = ValueLabel("Shard updates are verified from the CynoVik download channel.");
            shardUpdateStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            var checkUpdateButton = Button("Check Updates", delegate { CheckForShardUpdate(false); });
            installUpdateButton = Button("Install Downloaded Update", delegate { InstallDownloadedShardUpdate(); });
            // Stays disabled until CompleteShardUpdateCheck records a downloaded newer installer.
            installUpdateButton.Enabled = false;
            updatePanel.Controls.Add(autoUpdateShardCheck, 0, 0);
            updatePanel.Controls.Add(shardUpdateStatusLabel, 1, 0);
            updatePanel.Controls.Add(checkUpdateButton, 2, 0);
            updatePanel.Controls.Add(installUpdateButton, 3, 0);
            setupCard.Controls.Add(updatePanel, 0, 3);

            var usersCard = Card();
            usersCard.RowCount = 2;
            usersCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            usersCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            usersCard.Margin = new Padding(0, 0, 0, 12);
            outer.Controls.Add(usersCard, 0, 2);
            summaryLabel = ValueLabel("No live telemetry yet.");
            var usersHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            usersHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
            usersHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64));
            usersHeader.Controls.Add(SectionTitle("Live Operators"), 0, 0);
            usersHeader.Controls.Add(summaryLabel, 1, 0);
            usersCard.Controls.Add(usersHeader, 0, 0);

            userList = new ListView {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                BorderStyle = BorderStyle.None,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BackColor = Color.FromArgb(11, 16, 23),
                ForeColor = text
            };
            // Column order must match the order in which RenderDebug adds sub-items.
            userList.Columns.Add("Operator", 250);
            userList.Columns.Add("Control", 80);
            userList.Columns.Add("Voice", 80);
            userList.Columns.Add("Assigned Nets", 210);
            userList.Columns.Add("Audio In", 110);
            userList.Columns.Add("Audio Out", 110);
            userList.Columns.Add("Dropped", 100);
            usersCard.Controls.Add(userList, 0, 1);

            var logCard = Card();
            logCard.RowCount = 2;
            logCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            logCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            outer.Controls.Add(logCard, 0, 3);
            var logHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            logHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            logHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            logHeader.Controls.Add(SectionHeader("Event Log", "Shard process output and setup messages."), 0, 0);
            // The Popout control opens a separate window that mirrors this log; see PopOutLog.
            logHeader.Controls.Add(LogPopoutButton(), 1, 0);
            logCard.Controls.Add(logHeader, 0, 0);
            logBox = CreateLogBox();
            logCard.Controls.Add(logBox, 0, 1);
        }

        private TabControl BuildTabHost() {
            // Owner-drawn tabs: the selected tab gets the accent fill with bold dark text, and the
            // others get the panel fill with normal text.
            var tabs = new TabControl {
                Dock = DockStyle.Fill,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Fixed,
                Appearance = TabAppearance.Normal,
                ItemSize = new Size(240, 32),
                BackColor = bg
            };
            tabs.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                var host = (TabControl)sender;
                bool selected = e.Index == host.SelectedIndex;
                Rectangle r = e.Bounds;
                using (var brush = new SolidBrush(selected ? accent : panel)) {
                    e.Graphics.FillRectangle(brush, r);
                }
                using (var font = new Font("Segoe UI", 9.5F, selected ? FontStyle.Bold : FontStyle.Regular)) {
                    TextRenderer.DrawText(e.Graphics, host.TabPages[e.Index].Text, font, r,
                        selected ? Color.FromArgb(5, 18, 14) : text,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };
            return tabs;
        }

        private TabPage NewTabPage(string title) {
            return new TabPage(title) {
                BackColor = bg,
                ForeColor = text,
                UseVisualStyleBackColor = false,
                Padding = new Padding(0)
            };
        }

        /// <summary>
        /// Builds the API key tab. From top to bottom it has a header, a create card with the scope
        /// grid and a name/expiry row, a hidden one-time secret panel, and the key list with
        /// refresh, revoke and delete buttons.
        /// </summary>
        private void BuildApiTab(TabPage page) {
            page.BackColor = bg;
            var outer = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = bg, Padding = new Padding(18), ColumnCount = 1, RowCount = 4 };
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(outer);

            outer.Controls.Add(SectionHeader("Advanced API Integration",
                "Create API keys so your own bots, websites, and tools can monitor this shard and pre-assign channels. Keys work only while this shard's subscription is active."), 0, 0);

            var createCard = Card();
            createCard.RowCount = 3;
            createCard.RowStyles.Clear();
            createCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            createCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 210));
            createCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            createCard.Margin = new Padding(0, 0, 0, 12);
            outer.Controls.Add(createCard, 0, 1);
            createCard.Controls.Add(SectionTitle("Create a new key"), 0, 0);

            int apiCols = 3;
            // Row count is the scope count divided by 3, rounded up. The 20 scopes in
            // ApiScopeOrder give ceil(20 / 3) = 7 rows. Math.Max keeps at least one row if the
            // list were empty.
            int apiRows = Math.Max(1, (int)Math.Ceiling(ApiScopeOrder.Length / (double)apiCols));
            var scopeGrid = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = apiCols,
                RowCount = apiRows,
                BackColor = panel,
                Margin = new Padding(0, 0, 0, 8)
            };
            scopeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            scopeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            scopeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            for (int r = 0; r < apiRows; r++) scopeGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / apiRows));

            int ai = 0;
            foreach (string scope in ApiScopeOrder) {
                var check = new CheckBox {
                    Text = ScopeLabel(scope),
                    ForeColor = text,
                    BackColor = panel,
                    Dock = DockStyle.Fill,
                    Checked = DefaultScopeChecked(scope),
                    Margin = new Padding(0, 2, 14, 2),
                    AutoEllipsis = true
                };
                apiScopeChecks[scope] = check;
                // The grid fills row by row. Index 4 lands in column 4 % 3 = 1 and row 4 / 3 = 1.
                scopeGrid.Controls.Add(check, ai % apiCols, ai / apiCols);
                ai++;
            }
            createCard.Controls.Add(scopeGrid, 0, 1);

            var nameRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, BackColor = panel };
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
            nameRow.Controls.Add(InlineLabel("Key name"), 0, 0);
            apiKeyNameBox = FlowField(360, "");
            apiKeyNameBox.Dock = DockStyle.Fill;
            nameRow.Controls.Add(apiKeyNameBox, 1, 0);
            nameRow.Controls.Add(InlineLabel("Expires days"), 2, 0);
            // The box starts at 365 days. CreateApiKey also falls back to 365 when the input
            // cannot be parsed or is not positive.
            apiKeyExpiryBox = FlowField(120, "365");
            apiKeyExpiryBox.Dock = DockStyle.Fill;
            nameRow.Controls.Add(apiKeyExpiryBox, 3, 0);
            nameRow.Controls.Add(Button("Create API Key", delegate { CreateApiKey(); }), 4, 0);
            createCard.Controls.Add(nameRow, 0, 2);

            // Stays hidden until a key is created. ShowApiKeySecret shows it, and HideKeySecrets
            // hides it and empties the box.
            apiKeySecretPanel = new Panel {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(34, 30, 20),
                Visible = false,
                Padding = new Padding(12),
                Margin = new Padding(0, 0, 0, 12)
            };
            outer.Controls.Add(apiKeySecretPanel, 0, 2);
            var secretFlow = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.FromArgb(34, 30, 20)
            };
            apiKeySecretPanel.Controls.Add(secretFlow);
            secretFlow.Controls.Add(new Label {
                Text = "Copy this key now — it is shown only once and cannot be retrieved later.",
                ForeColor = Color.FromArgb(240, 200, 120),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 6)
            });
            apiKeySecretBox = FlowField(560, "");
            // Read-only, so the secret can be selected and copied but not edited.
            apiKeySecretBox.ReadOnly = true;
            secretFlow.Controls.Add(apiKeySecretBox);
            var copyButton = Button("Copy Key", delegate { CopyApiSecret(); });
            copyButton.Dock = DockStyle.None;
            copyButton.AutoSize = false;
            copyButton.Width = 120;
            copyButton.Height = 28;
            copyButton.Margin = new Padding(0, 6, 0, 0);
            secretFlow.Controls.Add(copyButton);

            var listCard = Card();
            listCard.RowCount = 3;
            listCard.RowStyles.Clear();
            listCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            listCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            listCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            outer.Controls.Add(listCard, 0, 3);
            var listHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            listHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            listHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            listHeader.Controls.Add(SectionTitle("Existing keys"), 0, 0);
            apiKeyStatusLabel = ValueLabel("");
            apiKeyStatusLabel.TextAlign = ContentAlignment.MiddleRight;
            listHeader.Controls.Add(apiKeyStatusLabel, 1, 0);
            listCard.Controls.Add(listHeader, 0, 0);

            apiKeyList = new ListView {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                BorderStyle = BorderStyle.None,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BackColor = Color.FromArgb(11, 16, 23),
                ForeColor = text
            };
            // Column order matches RenderApiKeys. Each item's Tag holds the key id that revoke and
            // delete send.
            apiKeyList.Columns.Add("Name", 170);
            apiKeyList.Columns.Add("Permissions", 300);
            apiKeyList.Columns.Add("Status", 80);
            apiKeyList.Columns.Add("Created", 100);
            apiKeyList.Columns.Add("Expires", 100);
            apiKeyList.Columns.Add("Last used", 100);
            listCard.Controls.Add(apiKeyList, 0, 1);

            var listButtons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            listButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            listButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            listButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            listButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            listButtons.Controls.Add(Button("Refresh", delegate { RefreshApiKeys(); }), 0, 0);
            listButtons.Controls.Add(Button("Revoke Selected", delegate { RevokeSelectedApiKey(); }), 1, 0);
            listButtons.Controls.Add(Button("Delete Revoked", delegate { DeleteSelectedApiKey(); }), 2, 0);
            listCard.Controls.Add(listButtons, 0, 2);
        }

        /// <summary>
        /// Builds the service key tab with the same layout as the API tab, plus an IP allow-list
        /// field. Its scope checkboxes sit in a wrapping flow panel instead of a fixed grid.
        /// </summary>
        private void BuildServiceKeyTab(TabPage page) {
            page.BackColor = bg;
            var outer = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = bg, Padding = new Padding(18), ColumnCount = 1, RowCount = 4 };
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 350));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(outer);

            outer.Controls.Add(SectionHeader("Service Listener Keys",
                "Create shard-locked scsk_ keys for recorders, website bridges, and listen-only automation. These are not Discord sessions and should never be exposed in browser JavaScript."), 0, 0);

            var createCard = Card();
            createCard.RowCount = 3;
            createCard.RowStyles.Clear();
            createCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            createCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            createCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            outer.Controls.Add(createCard, 0, 1);
            createCard.Controls.Add(SectionTitle("Create service listener key"), 0, 0);

            var checks = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = true,
                BackColor = panel,
                Padding = new Padding(8)
            };
            createCard.Controls.Add(checks, 0, 1);
            foreach (string scope in ServiceScopeOrder) {
                // listen:voice is always checked and its checkbox is disabled so it cannot be
                // cleared. CreateServiceKey also adds it if it is missing from the selection.
                var check = new CheckBox {
                    Text = ScopeLabel(scope),
                    Tag = scope,
                    Checked = scope == "listen:voice" || DefaultScopeChecked(scope),
                    Enabled = scope != "listen:voice",
                    ForeColor = text,
                    BackColor = panel,
                    AutoSize = true,
                    Margin = new Padding(8, 6, 14, 6)
                };
                serviceScopeChecks[scope] = check;
                checks.Controls.Add(check);
            }

            var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 2, BackColor = panel };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            form.Controls.Add(InlineLabel("Key name"), 0, 0);
            serviceKeyNameBox = FlowField(320, "");
            serviceKeyNameBox.Dock = DockStyle.Fill;
            form.Controls.Add(serviceKeyNameBox, 1, 0);
            form.Controls.Add(InlineLabel("Expires days"), 2, 0);
            serviceKeyExpiryBox = FlowField(120, "365");
            serviceKeyExpiryBox.Dock = DockStyle.Fill;
            form.Controls.Add(serviceKeyExpiryBox, 3, 0);
            form.Controls.Add(InlineLabel("IP allow"), 4, 0);
            serviceKeyIpAllowBox = FlowField(260, "");
            serviceKeyIpAllowBox.Dock = DockStyle.Fill;
            form.Controls.Add(serviceKeyIpAllowBox, 5, 0);
            form.Controls.Add(Button("Create Service Key", delegate { CreateServiceKey(); }), 6, 0);
            var hint = ValueLabel("Optional IP allow-list accepts comma-separated public IPs. Leave blank for no IP restriction.");
            form.Controls.Add(hint, 1, 1);
            // The hint sits on the second row, under the inputs, and spans columns 1 to 6.
            form.SetColumnSpan(hint, 6);
            createCard.Controls.Add(form, 0, 2);

            serviceKeySecretPanel = new Panel {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(34, 30, 20),
                Visible = false,
                Padding = new Padding(12),
                Margin = new Padding(0, 0, 0, 12)
            };
            outer.Controls.Add(serviceKeySecretPanel, 0, 2);
            var secretFlow = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.FromArgb(34, 30, 20)
            };
            serviceKeySecretPanel.Controls.Add(secretFlow);
            secretFlow.Controls.Add(new Label {
                Text = "Copy this scsk_ service key now. It is shown only once.",
                ForeColor = Color.FromArgb(240, 200, 120),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 6)
            });
            serviceKeySecretBox = FlowField(560, "");
            serviceKeySecretBox.ReadOnly = true;
            secretFlow.Controls.Add(serviceKeySecretBox);
            var copyButton = Button("Copy Key", delegate { CopyServiceSecret(); });
            copyButton.Dock = DockStyle.None;
            copyButton.AutoSize = false;
            copyButton.Width = 120;
            copyButton.Height = 28;
            copyButton.Margin = new Padding(0, 6, 0, 0);
            secretFlow.Controls.Add(copyButton);

            var listCard = Card();
            listCard.RowCount = 3;
            listCard.RowStyles.Clear();
            listCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            listCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            listCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            outer.Controls.Add(listCard, 0, 3);
            var listHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            listHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            listHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            listHeader.Controls.Add(SectionTitle("Existing service keys"), 0, 0);
            serviceKeyStatusLabel = ValueLabel("");
            serviceKeyStatusLabel.TextAlign = ContentAlignment.MiddleRight;
            listHeader.Controls.Add(serviceKeyStatusLabel, 1, 0);
            listCard.Controls.Add(listHeader, 0, 0);

            serviceKeyList = new ListView {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                BorderStyle = BorderStyle.None,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BackColor = Color.FromArgb(11, 16, 23),
                ForeColor = text
            };
            // Columns match RenderServiceKeys. An IP allow column takes the place of the API
            // list's Created column.
            serviceKeyList.Columns.Add("Name", 170);
            serviceKeyList.Columns.Add("Permissions", 320);
            serviceKeyList.Columns.Add("Status", 80);
            serviceKeyList.Columns.Add("IP allow", 160);
            serviceKeyList.Columns.Add("Expires", 100);
            serviceKeyList.Columns.Add("Last used", 100);
            listCard.Controls.Add(serviceKeyList, 0, 1);

            var listButtons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            listButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            listButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            listButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            listButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            listButtons.Controls.Add(Button("Refresh", delegate { RefreshServiceKeys(); }), 0, 0);
            listButtons.Controls.Add(Button("Revoke Selected", delegate { RevokeSelectedServiceKey(); }), 1, 0);
            listButtons.Controls.Add(Button("Delete Revoked", delegate { DeleteSelectedServiceKey(); }), 2, 0);
            listCard.Controls.Add(listButtons, 0, 2);
        }

        private Label SmallLabel(string value) {
            return new Label {
                Text = value,
                ForeColor = Color.FromArgb(202, 212, 224),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 2)
            };
        }

        private Label InlineLabel(string value) {
            return new Label {
                Dock = DockStyle.Fill,
                Text = value,
                ForeColor = Color.FromArgb(202, 212, 224),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = new Padding(0, 3, 8, 3)
            };
        }

        /// <summary>
        /// A fixed-size version of Field for flow layouts. When callers put it in a grid they set
        /// Dock back to Fill, and the grid cell then sets the width.
        /// </summary>
        private TextBox FlowField(int width, string value) {
            var box = Field(value);
            box.Dock = DockStyle.None;
            box.Width = width;
            box.Height = 24;
            box.Margin = new Padding(0, 2, 0, 2);
            return box;
        }

        private void RefreshApiKeys() {
            // Every key operation needs the token, because CentralRequest sends it as the bearer
            // credential.
            if (tokenBox.Text.Trim().Length == 0) {
                SetApiStatus("Enter the shard token on the Shard Control tab first.", danger);
                return;
            }
            // RunApiRequest does the call off the UI thread. It drops this request silently if
            // another key request is still pending.
            RunApiRequest(delegate { return CentralRequest("GET", "/api/shards/owner-keys/host", null); },
                delegate(Dictionary<string, object> result) { RenderApiKeys(result); }, "Loading keys...");
        }

        private void CreateApiKey() {
            if (tokenBox.Text.Trim().Length == 0) {
                SetApiStatus("Enter the shard token on the Shard Control tab first.", danger);
                return;
            }
            string name = apiKeyNameBox.Text.Trim();
            if (name.Length == 0) {
                SetApiStatus("Enter a key name.", danger);
                return;
            }
            List<string> selected = SelectedScopes();
            if (selected.Count == 0) {
                SetApiStatus("Select at least one permission.", danger);
                return;
            }
            // Expiry falls back to 365 days when the box is blank, not a number, or 0 or less. "0"
            // and "abc" both send 365, while "30" sends 30.
            int days = 365;
            int parsed;
            if (int.TryParse(apiKeyExpiryBox.Text.Trim(), out parsed) && parsed > 0) days = parsed;

            // The JSON is built by hand. Backslashes are doubled first and Quote then escapes
            // double quotes. If the order were reversed, the backslashes that Quote adds would be
            // doubled again.
            string body = "{" + Quote("name") + ":" + Quote(name.Replace("\\", "\\\\")) + "," + Quote("expiresDays") + ":" + days + "," +
                Quote("scopes") + ":[" + JoinQuoted(selected) + "]}";
            // Clears any earlier secret before the new one arrives. The empty message leaves the
            // status labels alone, so the busy text set next is not overwritten.
            HideKeySecrets("");
            RunApiRequest(delegate { return CentralRequest("POST", "/api/shards/owner-keys/host", body); },
                delegate(Dictionary<string, object> result) { ShowCreatedKey(result); }, "Creating key...");
        }

        private void RevokeSelectedApiKey() {
            if (apiKeyList.SelectedItems.Count == 0) {
                SetApiStatus("Select a key to revoke.", danger);
                return;
            }
            // Tag holds the id string set in RenderApiKeys. An empty id ends the action without a
            // message.
            string id = Convert.ToString(apiKeyList.SelectedItems[0].Tag);
            if (id.Length == 0) return;
            if (MessageBox.Show("Revoke this API key? Any tool using it stops working immediately.", "MivaTor",
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            string body = "{" + Quote("keyId") + ":" + Quote(id) + "}";
            // The response goes straight to RenderApiKeys, so the key list it carries replaces the
            // view. A response without a keys array empties the list.
            RunApiRequest(delegate { return CentralRequest("POST", "/api/shards/owner-keys/host/revoke", body); },
                delegate(Dictionary<string, object> result) { RenderApiKeys(result); SetApiStatus("Key revoked.", accent); }, "Revoking key...");
        }

        private void DeleteSelectedApiKey() {
            if (apiKeyList.SelectedItems.Count == 0) {
                SetApiStatus("Select a revoked or expired key to delete.", danger);
                return;
            }
            string id = Convert.ToString(apiKeyList.SelectedItems[0].Tag);
            if (id.Length == 0) return;
            if (MessageBox.Show("Delete this revoked or expired API key from the visible list?\n\nActive keys must be revoked before they can be deleted.",
                "MivaTor", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            string body = "{" + Quote("keyId") + ":" + Quote(id) + "}";
            RunApiRequest(delegate { return CentralRequest("POST", "/api/shards/owner-keys/host/delete", body); },
                delegate(Dictionary<string, object> result) { RenderApiKeys(result); SetApiStatus("Key deleted from list.", accent); }, "Deleting key...");
        }

        private void RefreshServiceKeys() {
            if (tokenBox.Text.Trim().Length == 0) {
                SetServiceStatus("Enter the shard token on the Shard Control tab first.", danger);
                return;
            }
            RunApiRequest(delegate { return CentralRequest("GET", "/api/shards/service-keys/host", null); },
                delegate(Dictionary<string, object> result) { RenderServiceKeys(result); }, "Loading service keys...");
        }

        private void CreateServiceKey() {
            if (tokenBox.Text.Trim().Length == 0) {
                SetServiceStatus("Enter the shard token on the Shard Control tab first.", danger);
                return;
            }
            string name = serviceKeyNameBox.Text.Trim();
            if (name.Length == 0) {
                SetServiceStatus("Enter a key name.", danger);
                return;
            }
            List<string> selected = SelectedServiceScopes();
            // listen:voice is put at the front whenever it is missing, so every service key
            // request includes it.
            if (!selected.Contains("listen:voice")) selected.Insert(0, "listen:voice");
            int days = 365;
            int parsed;
            if (int.TryParse(serviceKeyExpiryBox.Text.Trim(), out parsed) && parsed > 0) days = parsed;
            // The IP text is split on commas, semicolons and whitespace, and repeats are dropped.
            // "a, b;a" gives [a, b], and blank input sends an empty array.
            List<string> ipAllow = ParseCsv(serviceKeyIpAllowBox == null ? "" : serviceKeyIpAllowBox.Text);

            string body = "{" + Quote("name") + ":" + Quote(name.Replace("\\", "\\\\")) + "," + Quote("expiresDays") + ":" + days + "," +
                Quote("scopes") + ":[" + JoinQuoted(selected) + "]," + Quote("ipAllow") + ":[" + JoinQuoted(ipAllow) + "]}";
            HideKeySecrets("");
            RunApiRequest(delegate { return CentralRequest("POST", "/api/shards/service-keys/host", body); },
                delegate(Dictionary<string, object> result) { ShowCreatedServiceKey(result); }, "Creating service key...");
        }

        private void RevokeSelectedServiceKey() {
            if (serviceKeyList.SelectedItems.Count == 0) {
                SetServiceStatus("Select a service key to revoke.", danger);
                return;
            }
            string id = Convert.ToString(serviceKeyList.SelectedItems[0].Tag);
            if (id.Length == 0) return;
            if (MessageBox.Show("Revoke this service key? Any recorder or listener using it stops immediately on reconnect.", "MivaTor",
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            string body = "{" + Quote("keyId") + ":" + Quote(id) + "}";
            RunApiRequest(delegate { return CentralRequest("POST", "/api/shards/service-keys/host/revoke", body); },
                delegate(Dictionary<string, object> result) { RenderServiceKeys(result); SetServiceStatus("Service key revoked.", accent); }, "Revoking service key...");
        }

        private void DeleteSelectedServiceKey() {
            if (serviceKeyList.SelectedItems.Count == 0) {
                SetServiceStatus("Select a revoked or expired service key to delete.", danger);
                return;
            }
            string id = Convert.ToString(serviceKeyList.SelectedItems[0].Tag);
            if (id.Length == 0) return;
            if (MessageBox.Show("Delete this revoked or expired service key from the visible list?\n\nActive keys must be revoked before they can be deleted.",
                "MivaTor", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            string body = "{" + Quote("keyId") + ":" + Quote(id) + "}";
            RunApiRequest(delegate { return CentralRequest("POST", "/api/shards/service-keys/host/delete", body); },
                delegate(Dictionary<string, object> result) { RenderServiceKeys(result); SetServiceStatus("Service key deleted from list.", accent); }, "Deleting service key...");
        }

        /// <summary>
        /// Runs one central key request on the thread pool and applies the parsed result on the UI
        /// thread. The swap returns the old flag value, so a call made while one is pending returns
        /// at once. The flag is cleared inside the posted delegate, or after the catch if
        /// BeginInvoke throws.
        /// </summary>
        private void RunApiRequest(Func<string> work, Action<Dictionary<string, object>> onSuccess, string busyMessage) {
            if (Interlocked.Exchange(ref keyRequestInFlight, 1) == 1) return;
            // The busy text goes to the key tab that is currently selected, which is the same
            // label a failure message will use.
            SetActiveKeyStatus(busyMessage, muted);
            ThreadPool.QueueUserWorkItem(delegate {
                string json = null;
                string failure = "";
                try {
                    // When the server reports an error, work() throws with the server's text from
                    // CentralRequest, and that text becomes the failure message shown.
                    json = work();
                } catch (Exception ex) {
                    failure = ex.Message;
                }
                Dictionary<string, object> result = null;
                if (json != null) {
                    try {
                        // DeserializeObject returns a Dictionary<string, object> for a JSON
                        // object. A top-level array or a plain value fails the cast, leaves result
                        // null, and shows as a failure.
                        result = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                    } catch (Exception ex) {
                        failure = ex.Message;
                    }
                }
                try {
                    if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate {
                        Interlocked.Exchange(ref keyRequestInFlight, 0);
                        // onSuccess runs on the UI thread, so render and status calls can touch
                        // controls directly. A null result with no exception text shows "Request
                        // failed.".
                        if (result != null) onSuccess(result); else SetActiveKeyStatus(failure.Length > 0 ? failure : "Request failed.", danger);
                    }));
                    return;
                } catch { /* form may be closing */ }
                Interlocked.Exchange(ref keyRequestInFlight, 0);
            });
        }

        private static void EnsureModernTls() {
            // Adds TLS 1.2 and 1.3 to the process-wide ServicePointManager setting and keeps any
            // flags already set. If that assignment throws, it retries with TLS 1.2 alone and
            // ignores a second failure.
            try {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            } catch {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            }
        }

        /// <summary>
        /// Sends one bearer-authenticated request to the central backend and returns the response
        /// body as text. Non-success statuses become exceptions that carry the server's error text
        /// when it has one. The URL and token are read from their boxes on every call.
        /// </summary>
        private string CentralRequest(string method, string path, string bodyJson) {
            EnsureModernTls();
            string baseUrl = centralUrlBox.Text.Trim().TrimEnd('/');
            if (baseUrl.Length == 0) baseUrl = DefaultCentralUrl;
            string bearer = tokenBox.Text.Trim();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + path);
            request.Method = method;
            // 8-second limits apply to the whole request and to each stream read or write.
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            // A null proxy makes the request connect directly, ignoring any system proxy.
            request.Proxy = null;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
            // GET calls pass null and send no body. POST bodies are written as UTF-8 before
            // GetResponse is called.
            if (bodyJson != null) {
                request.ContentType = "application/json";
                byte[] payload = Encoding.UTF8.GetBytes(bodyJson);
                using (Stream stream = request.GetRequestStream()) {
                    stream.Write(payload, 0, payload.Length);
                }
            }
            try {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                        return reader.ReadToEnd();
                    }
                }
            } catch (WebException ex) {
                HttpWebResponse failed = ex.Response as HttpWebResponse;
                if (failed != null) {
                    using (failed)
                    using (Stream stream = failed.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                        string body = reader.ReadToEnd();
                        string serverMessage = ExtractError(body);
                        throw new Exception(serverMessage.Length > 0 ? serverMessage : "HTTP " + (int)failed.StatusCode);
                    }
                }
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns the "error" member of a JSON object body. It returns "" when the body is not
        /// JSON, is not an object, or has no such member.
        /// </summary>
        private static string ExtractError(string json) {
            try {
                var serializer = new JavaScriptSerializer();
                Dictionary<string, object> value = serializer.DeserializeObject(json) as Dictionary<string, object>;
                if (value != null) {
                    object error;
                    if (value.TryGetValue("error", out error)) return Convert.ToString(error);
                }
            } catch { }
            return "";
        }

        private void RenderApiKeys(Dictionary<string, object> result) {
            // Replaces the API key list with the response's keys array. A missing "entitled" field
            // counts as entitled, so only an explicit false value shows the subscription warning.
            bool entitled = !result.ContainsKey("entitled") || ToBool(Get(result, "entitled"));
            object[] keys = Get(result, "keys") as object[];
            // BeginUpdate and EndUpdate stop repainting while the list is cleared and rebuilt.
            apiKeyList.BeginUpdate();
            apiKeyList.Items.Clear();
            int active = 0;
            if (keys != null) {
                foreach (object entry in keys) {
                    var key = entry as Dictionary<string, object>;
                    // Entries that are not JSON objects are skipped and are not counted.
                    if (key == null) continue;
                    bool revoked = ToBool(Get(key, "revoked"));
                    bool expired = ToBool(Get(key, "expired"));
                    // Revoked and expired keys are not counted. Three keys with one revoked show
                    // "2 active keys.", and a count of exactly one uses the singular.
                    if (!revoked && !expired) active++;
                    var item = new ListViewItem(Convert.ToString(Get(key, "name")));
                    item.Tag = Convert.ToString(Get(key, "id"));
                    item.SubItems.Add(JoinArray(Get(key, "scopes")));
                    // Revoked takes precedence over expired when both flags are set.
                    item.SubItems.Add(revoked ? "revoked" : expired ? "expired" : "active");
                    item.SubItems.Add(ShortDate(Convert.ToString(Get(key, "createdAt"))));
                    item.SubItems.Add(ShortDate(Convert.ToString(Get(key, "expiresAt"))));
                    string lastUsed = Convert.ToString(Get(key, "lastUsedAt"));
                    // A missing lastUsedAt converts to "" and is shown as "never".
                    item.SubItems.Add(lastUsed.Length == 0 ? "never" : ShortDate(lastUsed));
                    if (revoked || expired) item.ForeColor = muted;
                    apiKeyList.Items.Add(item);
                }
            }
            apiKeyList.EndUpdate();
            if (!entitled) SetApiStatus("Subscription inactive — keys will not work until it is renewed.", danger);
            else SetApiStatus(active + (active == 1 ? " active key." : " active keys."), muted);
        }

        /// <summary>
        /// Same as RenderApiKeys, but for service keys. The fourth column lists the ipAllow entries
        /// joined with ", " and is empty when none were set.
        /// </summary>
        private void RenderServiceKeys(Dictionary<string, object> result) {
            bool entitled = !result.ContainsKey("entitled") || ToBool(Get(result, "entitled"));
            object[] keys = Get(result, "keys") as object[];
            serviceKeyList.BeginUpdate();
            serviceKeyList.Items.Clear();
            int active = 0;
            if (keys != null) {
                foreach (object entry in keys) {
                    var key = entry as Dictionary<string, object>;
                    if (key == null) continue;
                    bool revoked = ToBool(Get(key, "revoked"));
                    bool expired = ToBool(Get(key, "expired"));
                    if (!revoked && !expired) active++;
                    var item = new ListViewItem(Convert.ToString(Get(key, "name")));
                    item.Tag = Convert.ToString(Get(key, "id"));
                    item.SubItems.Add(JoinArray(Get(key, "scopes")));
                    item.SubItems.Add(revoked ? "revoked" : expired ? "expired" : "active");
                    item.SubItems.Add(JoinArray(Get(key, "ipAllow")));
                    item.SubItems.Add(ShortDate(Convert.ToString(Get(key, "expiresAt"))));
                    string lastUsed = Convert.ToString(Get(key, "lastUsedAt"));
                    item.SubItems.Add(lastUsed.Length == 0 ? "never" : ShortDate(lastUsed));
                    if (revoked || expired) item.ForeColor = muted;
                    serviceKeyList.Items.Add(item);
                }
            }
            serviceKeyList.EndUpdate();
            if (!entitled) SetServiceStatus("Subscription inactive - service keys will not work until it is renewed.", danger);
            else SetServiceStatus(active + (active == 1 ? " active service key." : " active service keys."), muted);
        }

        /// <summary>
        /// The create response carries the one-time secret under "key" and is also rendered as the
        /// key list. RenderApiKeys' count status is then replaced with the copy reminder, which is
        /// why the status is set last.
        /// </summary>
        private void ShowCreatedKey(Dictionary<string, object> result) {
            string secret = Convert.ToString(Get(result, "key"));
            ShowApiKeySecret(secret);
            RenderApiKeys(result);
            SetApiStatus("Key created. Copy it now — it will not be shown again.", accent);
            // Only the name is cleared, so the scopes and expiry stay ready for the next key.
            apiKeyNameBox.Text = "";
        }

        private void ShowCreatedServiceKey(Dictionary<string, object> result) {
            string secret = Convert.ToString(Get(result, "key"));
            ShowServiceKeySecret(secret);
            RenderServiceKeys(result);
            SetServiceStatus("Service key created. Copy it now - it will not be shown again.", accent);
            serviceKeyNameBox.Text = "";
        }

        /// <summary>
        /// Both tabs share keySecretHideTimer. Showing a secret on either tab restarts one 30
        /// second window, and when it fires, both panels are cleared.
        /// </summary>
        private void ShowApiKeySecret(string secret) {
            // Stopping first makes the 30-second window start over instead of firing early from an
            // earlier show. A null or empty secret hides the panel and leaves the timer stopped.
            if (keySecretHideTimer != null) keySecretHideTimer.Stop();
            if (apiKeySecretBox != null) apiKeySecretBox.Text = secret ?? "";
            if (apiKeySecretPanel != null) apiKeySecretPanel.Visible = !string.IsNullOrEmpty(secret);
            if (!string.IsNullOrEmpty(secret) && keySecretHideTimer != null) keySecretHideTimer.Start();
        }

        private void ShowServiceKeySecret(string secret) {
            if (keySecretHideTimer != null) keySecretHideTimer.Stop();
            if (serviceKeySecretBox != null) serviceKeySecretBox.Text = secret ?? "";
            if (serviceKeySecretPanel != null) serviceKeySecretPanel.Visible = !string.IsNullOrEmpty(secret);
            if (!string.IsNullOrEmpty(secret) && keySecretHideTimer != null) keySecretHideTimer.Start();
        }

        /// <summary>
        /// Clears and hides both secret panels together. An empty message leaves both status labels
        /// untouched, which is why the create methods pass "". A non-empty message is shown on both
        /// tabs.
        /// </summary>
        private void HideKeySecrets(string statusMessage) {
            if (keySecretHideTimer != null) keySecretHideTimer.Stop();
            if (apiKeySecretBox != null) apiKeySecretBox.Text = "";
            if (apiKeySecretPanel != null) apiKeySecretPanel.Visible = false;
            if (serviceKeySecretBox != null) serviceKeySecretBox.Text = "";
            if (serviceKeySecretPanel != null) serviceKeySecretPanel.Visible = false;
            if (!string.IsNullOrEmpty(statusMessage)) SetApiStatus(statusMessage, muted);
            if (!string.IsNullOrEmpty(statusMessage)) SetServiceStatus(statusMessage, muted);
        }

        private void CopyApiSecret() {
            // Copies only when a secret is present. A clipboard exception is shown in the status
            // instead of being thrown.
            try {
                if (apiKeySecretBox.Text.Length > 0) {
                    Clipboard.SetText(apiKeySecretBox.Text);
                    SetApiStatus("Key copied to clipboard.", accent);
                }
            } catch (Exception ex) {
                SetApiStatus("Copy failed: " + ex.Message, danger);
            }
        }

        private void CopyServiceSecret() {
            try {
                if (serviceKeySecretBox.Text.Length > 0) {
                    Clipboard.SetText(serviceKeySecretBox.Text);
                    SetServiceStatus("Service key copied to clipboard.", accent);
                }
            } catch (Exception ex) {
                SetServiceStatus("Copy failed: " + ex.Message, danger);
            }
        }

        private void SetApiStatus(string message, Color color) {
            if (apiKeyStatusLabel == null) return;
            apiKeyStatusLabel.Text = message;
            apiKeyStatusLabel.ForeColor = color;
        }

        private void SetServiceStatus(string message, Color color) {
            if (serviceKeyStatusLabel == null) return;
            serviceKeyStatusLabel.Text = message;
            serviceKeyStatusLabel.ForeColor = color;
        }

        private void SetActiveKeyStatus(string message, Color color) {
            // Picks the tab by whether the selected tab's caption contains "Service". Any other
            // tab, including Shard Control, uses the API status label.
            if (mainTabs != null && mainTabs.SelectedTab != null && mainTabs.SelectedTab.Text.IndexOf("Service", StringComparison.OrdinalIgnoreCase) >= 0) SetServiceStatus(message, color);
            else SetApiStatus(message, color);
        }

        /// <summary>
        /// Returns the checked scopes in ApiScopeOrder order, not in click order, so the request
        /// body always lists them in the same fixed order.
        /// </summary>
        private List<string> SelectedScopes() {
            List<string> selected = new List<string>();
            foreach (string scope in ApiScopeOrder) {
                CheckBox box;
                if (apiScopeChecks.TryGetValue(scope, out box) && box.Checked) selected.Add(scope);
            }
            return selected;
        }

        private List<string> SelectedServiceScopes() {
            List<string> selected = new List<string>();
            foreach (string scope in ServiceScopeOrder) {
                CheckBox box;
                if (serviceScopeChecks.TryGetValue(scope, out box) && box.Checked) selected.Add(scope);
            }
            return selected;
        }

        /// <summary>
        /// Splits on commas, semicolons, spaces, tabs and line breaks, drops empty parts, and keeps
        /// the first copy of each value in order. Null input gives an empty list.
        /// </summary>
        private static List<string> ParseCsv(string value) {
            List<string> values = new List<string>();
            string[] parts = (value ?? "").Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts) {
                string trimmed = part.Trim();
                if (trimmed.Length > 0 && !values.Contains(trimmed)) values.Add(trimmed);
            }
            return values;
        }

        /// <summary>
        /// Builds the inside of a JSON array: each value gets its backslashes doubled, then Quote
        /// escapes its double quotes, and the results are joined with commas. An empty list gives
        /// "", so callers emit [].
        /// </summary>
        private static string JoinQuoted(List<string> values) {
            List<string> quoted = new List<string>();
            foreach (string value in values) quoted.Add(Quote(value.Replace("\\", "\\\\")));
            return string.Join(",", quoted.ToArray());
        }

        /// <summary>
        /// Maps scope ids to checkbox captions. An unknown id is shown as itself.
        /// </summary>
        private static string ScopeLabel(string scope) {
            switch (scope) {
                case "listen:voice": return "Listen to Opus voice";
                case "read:status": return "Status / OpenAPI";
                case "read:roster": return "Roster";
                case "read:roster:roles": return "Roster roles";
                case "read:assignments": return "Assignments";
                case "write:assignments": return "Assign users";
                case "write:nets": return "Manage nets";
                case "write:archive": return "Channel archive";
                case "write:operation": return "Open / close ops";
                case "manage:features": return "Feature toggles";
                case "write:rules": return "Auto-assign rules";
                case "write:presets": return "Op presets";
                case "write:acars": return "ACARS alerts";
                case "write:clients": return "Disconnect clients";
                case "read:events": return "Events / webhooks";
                case "read:metrics": return "Metrics";
                case "read:audit": return "Audit log";
                case "read:uri": return "URI links";
                case "write:uri": return "Create URI links";
                case "write:uri:org-link": return "Create Org Link URIs";
                case "manage:uri": return "Manage URI links";
                default: return scope;
            }
        }

        private static bool DefaultScopeChecked(string scope) {
            // Only these three read scopes start checked. On the service tab, listen:voice is also
            // forced on separately.
            return scope == "read:status" || scope == "read:roster" || scope == "read:assignments";
        }

        /// <summary>
        /// Shows only the date part of a timestamp after converting it to UTC, so a late-evening
        /// time with a negative offset can roll over to the next day. Null or empty input shows a
        /// dash, and text that cannot be parsed is returned unchanged.
        /// </summary>
        private static string ShortDate(string iso) {
            if (string.IsNullOrEmpty(iso)) return "—";
            DateTime parsed;
            if (DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out parsed)) {
                return parsed.ToString("yyyy-MM-dd");
            }
            return iso;
        }

        /// <summary>
        /// Starts one background update check, and ignores a call made while one is pending. The
        /// installed version is read here on the UI thread because it reads rootBox. Any exception
        /// in the download becomes a result whose message contains "failed".
        /// </summary>
        private void CheckForShardUpdate(bool autoInstall) {
            if (Interlocked.Exchange(ref shardUpdateRequestInFlight, 1) == 1) return;
            string currentVersion = CurrentInstalledShardVersion();
            SetShardUpdateStatus("Checking shard update channel...", muted);

            ThreadPool.QueueUserWorkItem(delegate {
                ShardUpdateResult result;
                try {
                    result = DownloadShardUpdate(currentVersion);
                } catch (Exception ex) {
                    result = new ShardUpdateResult {
                        CurrentVersion = currentVersion,
                        LatestVersion = "",
                        Message = "Update check failed: " + ex.Message
                    };
                }

                // The flag is cleared in CompleteShardUpdateCheck on the UI thread, or after the
                // catch here if posting the result throws.
                try {
                    if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate {
                        CompleteShardUpdateCheck(result, autoInstall);
                    }));
                    return;
                } catch { /* form may be closing */ }
                Interlocked.Exchange(ref shardUpdateRequestInFlight, 0);
            });
        }

        /// <summary>
        /// Applies a check result on the UI thread. With no update, any earlier pending installer
        /// is forgotten and the Install button is disabled. The status turns red when the message
        /// contains "failed" in any case, and green otherwise.
        /// </summary>
        private void CompleteShardUpdateCheck(ShardUpdateResult result, bool autoInstall) {
            Interlocked.Exchange(ref shardUpdateRequestInFlight, 0);
            if (result == null) return;

            if (!result.HasUpdate) {
                pendingUpdateInstallerPath = "";
                pendingUpdateVersion = "";
                if (installUpdateButton != null) installUpdateButton.Enabled = false;
                SetShardUpdateStatus(result.Message, result.Message.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0 ? danger : accent);
                return;
            }

            pendingUpdateInstallerPath = result.InstallerPath;
            pendingUpdateVersion = result.LatestVersion;
            if (installUpdateButton != null) installUpdateButton.Enabled = true;
            // Auto-install goes ahead only when the shard is not running. Otherwise the installer
            // stays pending, and StopShard launches it later if auto-install is still ticked. A
            // manual check never launches the installer here.
            bool running = IsShardRunning();
            if (autoInstall && !running) {
                SetShardUpdateStatus("Installing verified shard update " + result.LatestVersion + "...", accent);
                LaunchShardInstaller(result.InstallerPath, false);
            } else {
                // Running with auto-install on defers the install to the next stop. Every other
                // case asks the user to click Install.
                string suffix = autoInstall && running ? " It will install when the shard is stopped." : " Click Install Downloaded Update when ready.";
                SetShardUpdateStatus("Update " + result.LatestVersion + " downloaded and verified." + suffix, accent);
            }
        }

        /// <summary>
        /// Runs on a worker thread and throws on any failure. It reads the channel's version text
        /// first and returns early when that is not newer. Otherwise it fetches the published
        /// SHA-256, downloads the installer into memory, compares hashes and writes the file only
        /// after a match, so a mismatch leaves nothing on disk.
        /// </summary>
        private ShardUpdateResult DownloadShardUpdate(string currentVersion) {
            string updateUrl = Environment.GetEnvironmentVariable("CYNOVIK_SHARD_DOWNLOADS_URL");
            // A blank or unset variable falls back to the default channel. Trailing slashes are
            // trimmed before the file names are appended.
            if (String.IsNullOrWhiteSpace(updateUrl)) updateUrl = DefaultShardDownloadsBaseUrl;
            string baseUrl = updateUrl.TrimEnd('/');
            string versionUrl = baseUrl + "/" + WindowsShardInstallerFileName + ".version";
            string latestVersion = DownloadText(versionUrl).Trim();
            if (latestVersion.Length == 0) throw new InvalidOperationException("The shard update channel returned an empty version.");
            // When both strings parse as System.Version they compare numerically, so 1.10.0 is
            // newer than 1.9.0. If either fails to parse, an ordinal case-insensitive compare is
            // used instead, where "1.10.0" sorts before "1.9.0". A result of 0 or less means up to
            // date.
            if (CompareVersions(latestVersion, currentVersion) <= 0) {
                return new ShardUpdateResult {
                    CurrentVersion = currentVersion,
                    LatestVersion = latestVersion,
                    HasUpdate = false,
                    Message = "Shard is up to date (" + currentVersion + ")."
                };
            }

            string installerUrl = baseUrl + "/" + WindowsShardInstallerFileName;
            string shaUrl = installerUrl + ".sha256";
            string expectedHash = ParseSha256(DownloadText(shaUrl));
            if (expectedHash.Length == 0) throw new InvalidOperationException("The shard update channel did not publish a valid SHA-256.");

            // Downloaded installers are kept under local app data, outside the program folder that
            // the installer is told to install into.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynoVik", "Shard", "Updates");
            Directory.CreateDirectory(root);
            // The version is passed through SafeFilePart, so each version gets its own file name
            // and only letters, digits, '.', '-' and '_' reach the path.
            string installerPath = Path.Combine(root, "CynoVikWindowsShardSetup-" + SafeFilePart(latestVersion) + ".exe");
            byte[] bytes = DownloadBytes(installerUrl);
            string actualHash = Sha256(bytes);
            // Both hex strings are lowercase when produced here. The case-insensitive compare also
            // accepts any other casing.
            if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("Downloaded installer hash did not match the published SHA-256.");
            }
            File.WriteAllBytes(installerPath, bytes);

            return new ShardUpdateResult {
                CurrentVersion = currentVersion,
                LatestVersion = latestVersion,
                InstallerPath = installerPath,
                HasUpdate = true,
                Message = "Update " + latestVersion + " downloaded and verified."
            };
        }

        private void InstallDownloadedShardUpdate() {
            // Uses the installer path recorded by the last successful check, and requires that
            // file to still exist on disk.
            if (pendingUpdateInstallerPath.Length == 0 || !File.Exists(pendingUpdateInstallerPath)) {
                SetShardUpdateStatus("No verified update is downloaded yet. Run Check Updates first.", danger);
                return;
            }
            string versionText = pendingUpdateVersion.Length == 0 ? "the downloaded shard update" : "shard update " + pendingUpdateVersion;
            DialogResult result = MessageBox.Show(
                "Install " + versionText + " now?\n\nThis will stop the local shard process, run the verified installer, and relaunch the shard control panel.",
                "MivaTor Update", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (result != DialogResult.OK) return;
            LaunchShardInstaller(pendingUpdateInstallerPath, true);
        }

        /// <summary>
        /// Saves settings, stops the shard, writes a PowerShell handoff script, starts it hidden,
        /// and closes this form. The script waits for this process to exit before running the
        /// installer, so the installer can replace this program's files. Any exception leaves the
        /// form open and shows the error in the update status.
        /// </summary>
        private void LaunchShardInstaller(string installerPath, bool manual) {
            if (installerPath.Length == 0 || !File.Exists(installerPath)) {
                SetShardUpdateStatus("Installer was not found. Check for updates again.", danger);
                return;
            }
            try {
                SaveSettings();
                // Passing false stops StopShard from calling back into this method for the same
                // pending installer.
                StopShard(false);
                // The installer's install path is this program's own folder, without a trailing
                // separator.
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                string handoffScript = WriteInstallerHandoffScript(installerPath, appDir);
                // The script path is wrapped in double quotes by Quote so spaces survive. The
                // execution policy flag lets the generated script run whatever the local policy
                // is.
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Quote(handoffScript),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);
                AppendLog((manual ? "Launching" : "Auto-launching") + " verified shard installer handoff: " + installerPath);
                SetShardUpdateStatus("Installer handoff launched. This window will close so files can be replaced cleanly.", accent);
                // Close is posted rather than called directly, so the current handler finishes
                // first. Closing then runs OnFormClosing, which saves again and calls
                // StopShard(false).
                BeginInvoke(new Action(delegate { Close(); }));
            } catch (Exception ex) {
                SetShardUpdateStatus("Could not launch shard installer: " + ex.Message, danger);
            }
        }

        /// <summary>
        /// Writes a timestamped .ps1 file and names a matching .log file in the updates folder. The
        /// script logs progress, waits up to 30 seconds for this process id to exit, and runs the
        /// installer with --quiet and --install-path. It exits with the installer's exit code, or
        /// with 1 if starting the installer throws. Paths go through PsQuote, so any apostrophes
        /// are doubled for single-quoted PowerShell strings.
        /// </summary>
        private string WriteInstallerHandoffScript(string installerPath, string installPath) {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynoVik", "Shard", "Updates");
            Directory.CreateDirectory(root);
            // A UTC stamp to the second keeps files from different launches apart.
            string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            string scriptPath = Path.Combine(root, "install-shard-update-" + stamp + ".ps1");
            string logPath = Path.Combine(root, "install-shard-update-" + stamp + ".log");
            int pid = Process.GetCurrentProcess().Id;
            StringBuilder script = new StringBuilder();
            script.AppendLine("$ErrorActionPreference = 'Continue'");
            script.AppendLine("$targetPid = " + pid);
            script.AppendLine("$installer = " + PsQuote(installerPath));
            script.AppendLine("$installPath = " + PsQuote(installPath));
            script.AppendLine("$logPath = " + PsQuote(logPath));
            script.AppendLine("try { Add-Content -LiteralPath $logPath -Value (\"Waiting for MivaTor pid \" + $targetPid + \" to exit...\") } catch {}");
            // If the 30-second wait runs out, the script goes on and runs the installer anyway.
            script.AppendLine("try { Wait-Process -Id $targetPid -Timeout 30 -ErrorAction SilentlyContinue } catch {}");
            script.AppendLine("try {");
            script.AppendLine("  Add-Content -LiteralPath $logPath -Value (\"Running verified installer: \" + $installer)");
            script.AppendLine("  & $installer --quiet --install-path $installPath");
            script.AppendLine("  Add-Content -LiteralPath $logPath -Value (\"Installer exited with code \" + $LASTEXITCODE)");
            script.AppendLine("  exit $LASTEXITCODE");
            script.AppendLine("} catch {");
            script.AppendLine("  try { Add-Content -LiteralPath $logPath -Value (\"Installer handoff failed: \" + $_.Exception.Message) } catch {}");
            script.AppendLine("  exit 1");
            script.AppendLine("}");
            File.WriteAllText(scriptPath, script.ToString(), Encoding.UTF8);
            return scriptPath;
        }

        /// <summary>
        /// HasExited throws for a Process that was never started. The catch reports that case as
        /// not running.
        /// </summary>
        private bool IsShardRunning() {
            try {
                return shardProcess != null && !shardProcess.HasExited;
            } catch {
                return false;
            }
        }

        private void SetShardUpdateStatus(string message, Color color) {
            if (shardUpdateStatusLabel == null) return;
            shardUpdateStatusLabel.Text = message;
            shardUpdateStatusLabel.ForeColor = color;
        }

        private void UpdateShardVersionLabel() {
            if (shardVersionLabel == null) return;
            shardVersionLabel.Text = "Shard v" + CurrentInstalledShardVersion();
            PositionShardVersionLabel();
        }

        /// <summary>
        /// Places the label 16 px from the right and 10 px from the bottom of the client area, but
        /// never closer than 8 px to the top or left edge. A 1240 by 820 client area with an 80 by
        /// 18 label gives (1144, 792).
        /// </summary>
        private void PositionShardVersionLabel() {
            if (shardVersionLabel == null || IsDisposed) return;
            Size size = shardVersionLabel.PreferredSize;
            shardVersionLabel.Location = new Point(Math.Max(8, ClientSize.Width - size.Width - 16), Math.Max(8, ClientSize.Height - size.Height - 10));
            shardVersionLabel.BringToFront();
        }

        /// <summary>
        /// Tries three sources in order and returns the first non-empty value: shard.version next
        /// to this program, shard.version in the runtime folder, then the SHARD_VERSION string in
        /// shard/shard-version.mjs. Files that are missing or cannot be read are skipped. With
        /// nothing found it returns "0.0.0", so a channel version such as 1.0.0 counts as newer.
        /// </summary>
        private string CurrentInstalledShardVersion() {
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // While rootBox is still null, the runtime-folder candidates become bare file names,
            // which resolve against the current directory.
            List<string> candidates = new List<string> {
                Path.Combine(appDir, "shard.version"),
                Path.Combine(rootBox == null ? "" : rootBox.Text.Trim(), "shard.version"),
                Path.Combine(rootBox == null ? "" : rootBox.Text.Trim(), "shard", "shard-version.mjs")
            };
            foreach (string candidate in candidates) {
                try {
                    if (String.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate)) continue;
                    string value = File.ReadAllText(candidate).Trim();
                    if (candidate.EndsWith(".mjs", StringComparison.OrdinalIgnoreCase)) value = ExtractShardVersion(value);
                    if (value.Length > 0) return value;
                } catch { }
            }
            return "0.0.0";
        }

        /// <summary>
        /// Finds the first SHARD_VERSION marker and returns the trimmed text between the next two
        /// double quotes. For `export const SHARD_VERSION = "1.4.2";` it gives 1.4.2. Single
        /// quotes, or no closing quote, give "".
        /// </summary>
        private static string ExtractShardVersion(string text) {
            string marker = "SHARD_VERSION";
            int markerIndex = text.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex < 0) return "";
            int firstQuote = text.IndexOf('"', markerIndex);
            if (firstQuote < 0) return "";
            int secondQuote = text.IndexOf('"', firstQuote + 1);
            // IndexOf returns -1 when there is no closing quote, and this test catches that case.
            if (secondQuote <= firstQuote) return "";
            return text.Substring(firstQuote + 1, secondQuote - firstQuote - 1).Trim();
        }

        private static int CompareVersions(string latest, string current) {
            Version latestVersion;
            Version currentVersion;
            if (Version.TryParse(latest, out latestVersion) && Version.TryParse(current, out currentVersion)) {
                return latestVersion.CompareTo(currentVersion);
            }
            return String.Compare(latest, current, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first whitespace-separated token that is exactly 64 hex digits, in
        /// lowercase. Any other content gives "", which the caller treats as a missing hash.
        /// </summary>
        private static string ParseSha256(string value) {
            string[] parts = (value ?? "").Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts) {
                if (part.Length != 64) continue;
                bool valid = true;
                foreach (char ch in part) {
                    bool isHex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                    if (!isHex) { valid = false; break; }
                }
                if (valid) return part.ToLowerInvariant();
            }
            return "";
        }

        /// <summary>
        /// Only ASCII letters, digits, '.', '-' and '_' are kept. If nothing survives, the result
        /// is "update", which gives "CynoVikWindowsShardSetup-update.exe".
        /// </summary>
        private static string SafeFilePart(string value) {
            StringBuilder output = new StringBuilder();
            foreach (char ch in value ?? "") {
                if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '.' || ch == '-' || ch == '_') output.Append(ch);
            }
            return output.Length == 0 ? "update" : output.ToString();
        }

        /// <summary>
        /// Decodes the whole response body as UTF-8 text.
        /// </summary>
        private static string DownloadText(string url) {
            return Encoding.UTF8.GetString(DownloadBytes(url));
        }

        /// <summary>
        /// Buffers the whole response in memory, so the installer is hashed from these bytes before
        /// any file is written. GetResponse throws WebException for non-success statuses.
        /// </summary>
        private static byte[] DownloadBytes(string url) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = UpdateRequestTimeoutMs;
            request.ReadWriteTimeout = UpdateRequestTimeoutMs;
            request.Proxy = null;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream output = new MemoryStream()) {
                if (stream != null) stream.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the bytes as 64 lowercase hex digits, the same form ParseSha256
        /// returns. Null input is hashed as empty input.
        /// </summary>
        private static string Sha256(byte[] bytes) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(bytes ?? new byte[0]);
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte part in hash) hex.Append(part.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Sets a variable only when it is absent or blank. ProcessStartInfo starts from this
        /// program's environment, so an inherited value wins over the default; for example, an
        /// existing archive driver setting is kept instead of sqlite.
        /// </summary>
        private static void SetDefaultEnv(StringDictionary values, string key, string value) {
            if (values == null || String.IsNullOrWhiteSpace(key)) return;
            if (!values.ContainsKey(key) || String.IsNullOrWhiteSpace(values[key])) values[key] = value;
        }

        /// <summary>
        /// Returns the value unchanged when it has no space, tab or double quote. Otherwise it
        /// escapes backslashes and quotes and wraps the result in double quotes, so a folder path
        /// with a space comes back quoted with every backslash doubled.
        /// </summary>
        private static string QuoteNodeOptionValue(string value) {
            string text = value == null ? "" : value;
            if (text.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return text;
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Keeps any existing NODE_OPTIONS text first, then appends flags that make Node write
        /// diagnostic reports to reportDir on fatal errors and uncaught exceptions.
        /// </summary>
        private static string BuildNodeOptions(string existing, string reportDir) {
            List<string> options = new List<string>();
            if (!String.IsNullOrWhiteSpace(existing)) options.Add(existing.Trim());
            options.Add("--report-on-fatalerror");
            options.Add("--report-uncaught-exception");
            options.Add("--report-directory=" + QuoteNodeOptionValue(reportDir));
            return String.Join(" ", options.ToArray());
        }

        /// <summary>
        /// Shows the signed and hex forms of an exit code. -1073740791 becomes "-1073740791
        /// (0xC0000409)", because the cast to uint keeps the same bits.
        /// </summary>
        private static string FormatExitCode(int exitCode) {
            return exitCode + " (0x" + ((uint)exitCode).ToString("X8") + ")";
        }

        private static bool IsWindowsFailFastExit(int exitCode) {
            // 0xC0000409 is larger than int.MaxValue, so unchecked lets it wrap to the signed
            // value -1073740791 that ExitCode reports.
            return exitCode == unchecked((int)0xC0000409);
        }

        /// <summary>
        /// Starts the shard as a child Node process with stdout and stderr fed into the log. It
        /// checks in order that the shard is not already running, that the script exists, and that
        /// the token and public address are set. All configuration reaches the shard through
        /// environment variables.
        /// </summary>
        private void StartShard() {
            // A failed start resets the field to null further down, so HasExited here is only
            // reached for a process that did start.
            if (shardProcess != null && !shardProcess.HasExited) {
                AppendLog("Shard is already running.");
                return;
            }

            // Saving before the checks keeps the user's edits even when the start is refused.
            SaveSettings();
            string root = rootBox.Text.Trim();
            // When no candidate exists this returns root\shard\shard-server.mjs anyway, and the
            // File.Exists check below then refuses the start.
            string script = ResolveShardScript(root);
            if (!File.Exists(script)) {
                MessageBox.Show("Could not find an installed shard runtime or shard\\shard-server.mjs under the selected runtime folder.", "MivaTor");
                return;
            }
            if (tokenBox.Text.Trim().Length == 0 || publicUrlBox.Text.Trim().Length == 0) {
                MessageBox.Show("Shard token and public address are required.", "MivaTor");
                return;
            }
            // Runs after the checks and before the environment is built, so the variables below
            // use the port and address as adjusted.
            NormalizePublicUrlInput();

            ProcessStartInfo psi = new ProcessStartInfo();
            // A blank Node path uses plain "node", which Windows looks up on PATH.
            psi.FileName = nodePathBox.Text.Trim().Length == 0 ? "node" : nodePathBox.Text.Trim();
            // Quote wraps the script path in double quotes so a path with spaces stays one
            // argument.
            psi.Arguments = Quote(script);
            psi.WorkingDirectory = ResolveRuntimeWorkingDirectory(root, script);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            psi.EnvironmentVariables["CYNOVIK_CENTRAL_URL"] = CentralUrlValue();
            psi.EnvironmentVariables["CYNOVIK_SHARD_TOKEN"] = tokenBox.Text.Trim();
            psi.EnvironmentVariables["CYNOVIK_SHARD_PUBLIC_URL"] = publicUrlBox.Text.Trim();
            psi.EnvironmentVariables["CYNOVIK_SHARD_PORT"] = portBox.Text.Trim();
            psi.EnvironmentVariables["CYNOVIK_SHARD_UDP_VOICE_ENABLED"] = "true";
            psi.EnvironmentVariables["CYNOVIK_SHARD_UDP_VOICE_URL"] = UdpVoiceUrlValue();
            psi.EnvironmentVariables["CYNOVIK_SHARD_UDP_BIND"] = UdpVoiceBindValue();
            psi.EnvironmentVariables["CYNOVIK_SHARD_NAME"] = "CynoVik Dedicated Shard";
            psi.EnvironmentVariables["CYNOVIK_LOG_CONSOLE"] = "all";
            SetDefaultEnv(psi.EnvironmentVariables, "CYNOVIK_SHARD_ARCHIVE_DRIVER", "sqlite");
            string reportDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynoVik", "Shard", "Reports");
            try { Directory.CreateDirectory(reportDir); } catch { }
            psi.EnvironmentVariables["CYNOVIK_SHARD_REPORT_DIR"] = reportDir;
            // Extends any NODE_OPTIONS value inherited from this process instead of replacing it.
            psi.EnvironmentVariables["NODE_OPTIONS"] = BuildNodeOptions(psi.EnvironmentVariables["NODE_OPTIONS"], reportDir);

            shardProcess = new Process();
            shardProcess.StartInfo = psi;
            shardProcess.EnableRaisingEvents = true;
            // These handlers run on pool threads, and AppendLog moves the work to the UI thread
            // itself. A null Data value marks the end of the stream and is skipped.
            shardProcess.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) AppendLog(e.Data); };
            shardProcess.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) AppendLog(e.Data); };
            // Exited fires on a pool thread, so the UI update is posted with BeginInvoke. If
            // StopShard has already set the field to null, reading ExitCode throws and the code
            // stays -1.
            shardProcess.Exited += delegate {
                int exitCode = -1;
                try { exitCode = shardProcess.ExitCode; } catch { }
                BeginInvoke(new Action(delegate {
                    statusLabel.Text = "OFFLINE";
                    statusLabel.ForeColor = danger;
                    AppendLog("Shard process exited. Code=" + FormatExitCode(exitCode));
                    // A fail-fast exit also logs a hint that points at the crash report folder.
                    if (IsWindowsFailFastExit(exitCode)) {
                        AppendLog("Shard crashed with Windows fail-fast 0xC0000409. Check Windows Event Viewer and Node reports in " + reportDir);
                    }
                }));
            };
            try {
                shardProcess.Start();
            } catch (Exception ex) {
                // An unstarted process must not stay in the field: HasExited throws for it.
                shardProcess = null;
                MessageBox.Show("Could not start the shard runtime: " + ex.Message, "MivaTor");
                return;
            }
            // The asynchronous reads can only begin after Start; no output events arrive until
            // they do.
            shardProcess.BeginOutputReadLine();
            shardProcess.BeginErrorReadLine();
            // ONLINE means the launch succeeded. The telemetry poll checks separately whether the
            // shard actually answers.
            statusLabel.Text = "ONLINE";
            statusLabel.ForeColor = accent;
            AppendLog("Started shard process: " + script);
            AppendLog("Shard archive backend: " + psi.EnvironmentVariables["CYNOVIK_SHARD_ARCHIVE_DRIVER"]);
            AppendLog("Shard crash reports: " + reportDir);
        }

        /// <summary>
        /// Kills the shard if it is running, waits up to 3 seconds for it to end, and marks the
        /// status offline even if the kill failed. When allowed, with auto-install ticked and a
        /// downloaded installer still on disk, it launches that installer, which also closes this
        /// form. The close and installer paths pass false so they do not reach that step again.
        /// </summary>
        private void StopShard(bool allowPendingUpdate = true) {
            try {
                if (shardProcess != null && !shardProcess.HasExited) {
                    shardProcess.Kill();
                    shardProcess.WaitForExit(3000);
                }
            } catch { }
            shardProcess = null;
            statusLabel.Text = "OFFLINE";
            statusLabel.ForeColor = danger;

            if (allowPendingUpdate && autoUpdateShardCheck != null && autoUpdateShardCheck.Checked && pendingUpdateInstallerPath.Length > 0 && File.Exists(pendingUpdateInstallerPath)) {
                LaunchShardInstaller(pendingUpdateInstallerPath, false);
            }
        }

        /// <summary>
        /// Runs on each 3-second timer tick. It skips when the port is not positive, when no token
        /// is set, or when a poll is already pending. The HTTP call and JSON parse run on the
        /// thread pool, and the result or error text is posted to CompleteRefreshDebug.
        /// </summary>
        private void RefreshDebug() {
            int port = ParsePort();
            string token = tokenBox.Text.Trim();
            // ParsePort returns 8787 for text it cannot parse, so only an entered zero or negative
            // number stops polling here.
            if (port <= 0 || token.Length == 0) return;
            if (Interlocked.Exchange(ref debugRefreshInFlight, 1) == 1) return;

            ThreadPool.QueueUserWorkItem(delegate {
                Dictionary<string, object> root = null;
                string failure = "";
                try {
                    string json = DownloadDebugSnapshot(port, token);
                    root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                } catch (Exception ex) {
                    failure = ex.Message;
                }

                try {
                    // When the form is disposed or has no handle, no UI callback will run, so the
                    // flag is cleared here instead.
                    if (!IsDisposed && IsHandleCreated) {
                        BeginInvoke(new Action(delegate { CompleteRefreshDebug(root, failure); }));
                    } else {
                        Interlocked.Exchange(ref debugRefreshInFlight, 0);
                    }
                } catch {
                    Interlocked.Exchange(ref debugRefreshInFlight, 0);
                }
            });
        }

        private static string DownloadDebugSnapshot(int port, string token) {
            // Always polls loopback, whatever the public address is, and uses the same shard token
            // as the bearer credential for the /debug snapshot.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/debug");
            request.Method = "GET";
            request.Timeout = DebugRequestTimeoutMs;
            request.ReadWriteTimeout = DebugRequestTimeoutMs;
            request.Proxy = null;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }

        private void CompleteRefreshDebug(Dictionary<string, object> root, string failure) {
            // The flag is cleared first, so the next timer tick can start a new poll.
            Interlocked.Exchange(ref debugRefreshInFlight, 0);
            if (root != null) {
                RenderDebug(root);
            } else {
                RenderDebugFailure(failure);
            }
        }

        /// <summary>
        /// When the local process is not running, the failure is expected: the summary says offline
        /// and the operator list is emptied. When it is running, for example during startup, the
        /// list is kept and the summary shows the error text.
        /// </summary>
        private void RenderDebugFailure(string failure) {
            bool processRunning = false;
            try {
                processRunning = shardProcess != null && !shardProcess.HasExited;
            } catch { }

            if (!processRunning) {
                summaryLabel.Text = "Shard process is offline.";
                summaryLabel.ForeColor = muted;
                userList.BeginUpdate();
                userList.Items.Clear();
                userList.EndUpdate();
                return;
            }

            summaryLabel.Text = "Waiting for local shard telemetry" + (failure.Length > 0 ? ": " + failure : ".");
            summaryLabel.ForeColor = muted;
        }

        /// <summary>
        /// Fills the summary line and the operator table from one /debug snapshot. Missing fields
        /// read as 0, false or "" through Get, ToLong and ToBool, and a missing udpVoice object
        /// gives zero counters because Get accepts a null dictionary. The guild name is shown when
        /// present, otherwise the guild id.
        /// </summary>
        private void RenderDebug(Dictionary<string, object> root) {
            if (root == null) return;
            string guildName = Convert.ToString(Get(root, "guildName"));
            string guildId = Convert.ToString(Get(root, "guildId"));
            int clients = ToInt(Get(root, "clients"));
            Dictionary<string, object> udp = Get(root, "udpVoice") as Dictionary<string, object>;
            long udpIn = ToLong(Get(udp, "audioIn"));
            long udpOut = ToLong(Get(udp, "audioOut"));
            long udpDropped = ToLong(Get(udp, "audioDropped"));
            summaryLabel.Text = "Serving " + (guildName.Length > 0 ? guildName : guildId) + " | sockets: " + clients + " | UDP in/out/drop: " + udpIn + "/" + udpOut + "/" + udpDropped;
            summaryLabel.ForeColor = accent;

            userList.BeginUpdate();
            userList.Items.Clear();
            object[] users = Get(root, "users") as object[];
            if (users != null) {
                foreach (object userObj in users) {
                    Dictionary<string, object> user = userObj as Dictionary<string, object>;
                    if (user == null) continue;
                    bool udpVoice = ToBool(Get(user, "udpVoice"));
                    bool wsVoice = ToBool(Get(user, "voice"));
                    // Per-user audio counters come from the UDP fields when the user is on UDP
                    // voice, and from the other fields otherwise. The Voice column shows udp, ws
                    // or no, with UDP taking precedence.
                    long audioIn = udpVoice ? ToLong(Get(user, "udpAudioIn")) : ToLong(Get(user, "audioIn"));
                    long audioOut = udpVoice ? ToLong(Get(user, "udpAudioOut")) : ToLong(Get(user, "audioOut"));
                    ListViewItem item = new ListViewItem(Convert.ToString(Get(user, "name")));
                    item.SubItems.Add(ToBool(Get(user, "control")) ? "yes" : "no");
                    item.SubItems.Add(udpVoice ? "udp" : wsVoice ? "ws" : "no");
                    item.SubItems.Add(JoinArray(Get(user, "assignedNetIds")));
                    item.SubItems.Add(Convert.ToString(audioIn));
                    item.SubItems.Add(Convert.ToString(audioOut));
                    item.SubItems.Add(Convert.ToString(ToLong(Get(user, "audioDropped"))));
                    userList.Items.Add(item);
                }
            }
            userList.EndUpdate();
        }

        private void FillPublicIpUrl() {
            try {
                using (WebClient client = new WebClient()) {
                    string ipService = Environment.GetEnvironmentVariable("CYNOVIK_PUBLIC_IP_URL");
                    string ip = client.DownloadString(String.IsNullOrWhiteSpace(ipService) ? "https://api.ipify.org" : ipService).Trim();
                    publicUrlBox.Text = "http://" + ip + ":" + ParsePort();
                }
            } catch (Exception ex) {
                MessageBox.Show("Could not determine public IP: " + ex.Message, "MivaTor");
            }
        }

        /// <summary>
        /// Makes the public address and the port box agree. If the address has an explicit port
        /// that differs from the box, the box is changed to match and nothing else happens. If the
        /// address has no port, the box port is not the scheme default, and the host is IPv4, the
        /// box port is appended to the address. Any parse failure is ignored and both boxes stay as
        /// they were.
        /// </summary>
        private void NormalizePublicUrlInput() {
            try {
                // An address without a scheme is treated as http.
                Uri uri = new Uri(publicUrlBox.Text.Trim().Contains("://") ? publicUrlBox.Text.Trim() : "http://" + publicUrlBox.Text.Trim());
                int port = ParsePort();
                // uri.Port is filled with the scheme default even when no port was typed, so a
                // typed port is detected from Authority instead: a colon after the host's last
                // colon. Comparing against the host's own last colon keeps bracketed IPv6 hosts
                // from counting as having a port.
                bool hasPort = uri.Authority.LastIndexOf(':') > uri.Host.LastIndexOf(':');
                // This refers to the box's port: http with 80 or https with 443 needs no port in
                // the address.
                bool defaultPort = (uri.Scheme == "http" && port == 80) || (uri.Scheme == "https" && port == 443);
                // For example, an address ending in :9000 with 8787 in the box sets the box to
                // 9000 and returns.
                if (hasPort && uri.Port > 0 && port != uri.Port) {
                    portBox.Text = uri.Port.ToString();
                    SaveSettings();
                    AppendLog("Port matched to public address: " + uri.Port);
                    return;
                }
                // An IPv4 host with 8787 in the box gains ":8787". A host name is left without a
                // port.
                if (!hasPort && !defaultPort && IsIpv4(uri.Host)) {
                    UriBuilder builder = new UriBuilder(uri);
                    builder.Port = port;
                    publicUrlBox.Text = builder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
                    SaveSettings();
                    AppendLog("Public address had no port; using " + publicUrlBox.Text);
                }
            } catch { }
        }

        /// <summary>
        /// Accepts exactly four dot-separated parts that each parse to 0 through 255.
        /// Int32.TryParse also accepts leading zeros and a plus sign, so "010" and "+1" both count.
        /// </summary>
        private static bool IsIpv4(string value) {
            if (String.IsNullOrWhiteSpace(value)) return false;
            string[] parts = value.Split('.');
            if (parts.Length != 4) return false;
            foreach (string part in parts) {
                int n;
                if (!Int32.TryParse(part, out n) || n < 0 || n > 255) return false;
            }
            return true;
        }

        /// <summary>
        /// Looks for the packaged runner or shard\shard-server.mjs first in this program's folder,
        /// then in its parent folder. If neither has them, the current directory is used.
        /// </summary>
        private string DetectProjectRoot() {
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (File.Exists(Path.Combine(appDir, "cynovik-shard-windows.mjs"))) return appDir;
            if (File.Exists(Path.Combine(appDir, "shard", "shard-server.mjs"))) return appDir;
            DirectoryInfo parent = Directory.GetParent(appDir);
            if (parent != null && File.Exists(Path.Combine(parent.FullName, "cynovik-shard-windows.mjs"))) return parent.FullName;
            if (parent != null && File.Exists(Path.Combine(parent.FullName, "shard", "shard-server.mjs"))) return parent.FullName;
            return Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Prefers a node.exe next to this program, then one in the runtime folder, and otherwise
        /// falls back to "node" from PATH.
        /// </summary>
        private string DetectNodePath(string root) {
            string localNode = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "node.exe");
            if (File.Exists(localNode)) return localNode;
            if (!string.IsNullOrWhiteSpace(root)) {
                string rootNode = Path.Combine(root, "node.exe");
                if (File.Exists(rootNode)) return rootNode;
            }
            return "node";
        }

        /// <summary>
        /// Candidates in order: the packaged runner next to this program, then in root, then in
        /// root\dist, then root\shard\shard-server.mjs. A blank root skips the three root
        /// candidates.
        /// </summary>
        private string ResolveShardScript(string root) {
            List<string> candidates = new List<string>();
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            candidates.Add(Path.Combine(appDir, "cynovik-shard-windows.mjs"));
            if (!string.IsNullOrWhiteSpace(root)) {
                candidates.Add(Path.Combine(root, "cynovik-shard-windows.mjs"));
                candidates.Add(Path.Combine(root, "dist", "cynovik-shard-windows.mjs"));
                candidates.Add(Path.Combine(root, "shard", "shard-server.mjs"));
            }
            foreach (string candidate in candidates) {
                if (File.Exists(candidate)) return candidate;
            }
            return Path.Combine(root, "shard", "shard-server.mjs");
        }

        /// <summary>
        /// The packaged runner runs from its own folder. The shard-server script runs from the
        /// runtime root, or from the current directory when root is blank.
        /// </summary>
        private string ResolveRuntimeWorkingDirectory(string root, string script) {
            string name = Path.GetFileName(script);
            if (String.Equals(name, "cynovik-shard-windows.mjs", StringComparison.OrdinalIgnoreCase)) {
                return Path.GetDirectoryName(script);
            }
            return String.IsNullOrWhiteSpace(root) ? Directory.GetCurrentDirectory() : root;
        }

        private void BrowseRoot() {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.SelectedPath = rootBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    rootBox.Text = dialog.SelectedPath;
                    // Two of the version sources live under the runtime folder, so the label is
                    // read again after a new folder is picked.
                    UpdateShardVersionLabel();
                }
            }
        }

        /// <summary>
        /// Fills the setup boxes from the INI, using the same defaults as the builders for missing
        /// keys. A saved UDP override that points at the central UDP host is dropped. A blank or
        /// plain "node" Node path is detected again against the loaded root, so a node.exe added
        /// later is picked up.
        /// </summary>
        private void LoadSettings() {
            Dictionary<string, string> settings = ReadIni();
            centralUrlBox.Text = GetSetting(settings, "CentralUrl", DefaultCentralUrl);
            tokenBox.Text = GetSetting(settings, "Token", "");
            publicUrlBox.Text = GetSetting(settings, "PublicUrl", "");
            udpVoiceUrlBox.Text = CleanUdpVoiceUrlSetting(GetSetting(settings, "UdpVoiceUrl", ""));
            portBox.Text = GetSetting(settings, "Port", "8787");
            rootBox.Text = GetSetting(settings, "ProjectRoot", DetectProjectRoot());
            nodePathBox.Text = GetSetting(settings, "NodePath", DetectNodePath(rootBox.Text));
            if (autoUpdateShardCheck != null) autoUpdateShardCheck.Checked = ToSettingBool(GetSetting(settings, "AutoInstallUpdatesWhenOffline", "false"));
            if (IsDefaultNodePath(nodePathBox.Text)) nodePathBox.Text = DetectNodePath(rootBox.Text);
            UpdateShardVersionLabel();
        }

        /// <summary>
        /// Rewrites the whole INI as UTF-8 key=value lines, creating the folder first. Values are
        /// stored trimmed, and an empty central URL is saved as the default backend.
        /// </summary>
        private void SaveSettings() {
            List<string> lines = new List<string>();
            lines.Add("CentralUrl=" + CentralUrlValue());
            lines.Add("Token=" + tokenBox.Text.Trim());
            lines.Add("PublicUrl=" + publicUrlBox.Text.Trim());
            // UdpVoiceUrlValue returns the public address when the override is blank, so that
            // address is what gets saved and loaded back into the override box.
            lines.Add("UdpVoiceUrl=" + UdpVoiceUrlValue());
            lines.Add("Port=" + portBox.Text.Trim());
            lines.Add("NodePath=" + nodePathBox.Text.Trim());
            lines.Add("ProjectRoot=" + rootBox.Text.Trim());
            lines.Add("AutoInstallUpdatesWhenOffline=" + ((autoUpdateShardCheck != null && autoUpdateShardCheck.Checked) ? "true" : "false"));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath()));
            File.WriteAllLines(SettingsPath(), lines.ToArray(), Encoding.UTF8);
        }

        /// <summary>
        /// Parses key=value lines with case-insensitive keys. Only the first '=' splits a line, so
        /// values may contain '='. Lines with no '=' or a leading '=' are skipped, a repeated key
        /// keeps its last value, and a missing file gives an empty dictionary.
        /// </summary>
        private Dictionary<string, string> ReadIni() {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = SettingsPath();
            if (!File.Exists(path)) return values;
            foreach (string line in File.ReadAllLines(path)) {
                int idx = line.IndexOf('=');
                if (idx <= 0) continue;
                values[line.Substring(0, idx)] = line.Substring(idx + 1);
            }
            return values;
        }

        private string SettingsPath() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynoVik", "ShardControl.ini");
        }

        private string CentralUrlValue() {
            // Spaces and trailing slashes are trimmed, and an empty result becomes the default
            // backend.
            string value = (centralUrlBox == null ? DefaultCentralUrl : centralUrlBox.Text).Trim().TrimEnd('/');
            return value.Length == 0 ? DefaultCentralUrl : value;
        }

        /// <summary>
        /// Uses the override box unless it is blank or names the central UDP host. In those cases
        /// it uses the public address. Trailing slashes are trimmed either way.
        /// </summary>
        private string UdpVoiceUrlValue() {
            string explicitUrl = (udpVoiceUrlBox == null ? "" : udpVoiceUrlBox.Text).Trim().TrimEnd('/');
            if (explicitUrl.Length > 0 && !IsKnownCentralUdpVoiceUrl(explicitUrl)) return explicitUrl;
            return (publicUrlBox == null ? "" : publicUrlBox.Text).Trim().TrimEnd('/');
        }

        private static string CleanUdpVoiceUrlSetting(string value) {
            value = (value ?? "").Trim().TrimEnd('/');
            return IsKnownCentralUdpVoiceUrl(value) ? "" : value;
        }

        /// <summary>
        /// A value without a scheme is parsed as https so a bare host name still works. The host
        /// comparison ignores case, and an unparsable value counts as not central.
        /// </summary>
        private static bool IsKnownCentralUdpVoiceUrl(string value) {
            if (String.IsNullOrWhiteSpace(value)) return false;
            try {
                Uri uri = new Uri(value.Contains("://") ? value : "https://" + value);
                return String.Equals(uri.Host, "udp.central.example", StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Binds all IPv4 interfaces. A blank port box gives 8787; the text is not checked as a
        /// number here.
        /// </summary>
        private string UdpVoiceBindValue() {
            string port = (portBox == null ? "8787" : portBox.Text).Trim();
            if (port.Length == 0) port = "8787";
            return "0.0.0.0:" + port;
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it posts itself again with BeginInvoke.
        /// Each line gets a local-time stamp and goes to the main log and, when it is open, to the
        /// popped-out copy.
        /// </summary>
        private void AppendLog(string line) {
            if (InvokeRequired) {
                BeginInvoke(new Action(delegate { AppendLog(line); }));
                return;
            }
            string textLine = DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine;
            AppendLogText(logBox, textLine);
            if (poppedLogBox != null && !poppedLogBox.IsDisposed) {
                AppendLogText(poppedLogBox, textLine);
            }
        }

        /// <summary>
        /// Only one popout window exists at a time; clicking again restores and activates it. A new
        /// window starts with a copy of the current log text, and AppendLog sends it later lines.
        /// Closing it clears both fields so the next click builds a fresh window.
        /// </summary>
        private void PopOutLog() {
            if (logWindow != null && !logWindow.IsDisposed) {
                logWindow.WindowState = FormWindowState.Normal;
                logWindow.Activate();
                return;
            }

            logWindow = new Form();
            logWindow.Text = "MivaTor Event Log";
            logWindow.Size = new Size(900, 520);
            logWindow.MinimumSize = new Size(560, 320);
            logWindow.StartPosition = FormStartPosition.CenterParent;
            logWindow.BackColor = bg;
            logWindow.ForeColor = text;
            logWindow.Font = Font;
            poppedLogBox = CreateLogBox();
            poppedLogBox.Text = logBox.Text;
            poppedLogBox.SelectionStart = poppedLogBox.TextLength;
            poppedLogBox.ScrollToCaret();
            logWindow.Controls.Add(poppedLogBox);
            logWindow.FormClosed += delegate {
                poppedLogBox = null;
                logWindow = null;
            };
            logWindow.Show(this);
        }

        private RichTextBox CreateLogBox() {
            return new RichTextBox {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(9, 13, 19),
                ForeColor = Color.FromArgb(208, 217, 227),
                Font = new Font("Consolas", 9F),
                ReadOnly = true
            };
        }

        private static void AppendLogText(RichTextBox target, string textLine) {
            if (target == null || target.IsDisposed) return;
            target.AppendText(textLine);
            target.SelectionStart = target.TextLength;
            target.ScrollToCaret();
        }

        /// <summary>
        /// A read-only TextBox styled as a button. Hover colors change on mouse enter and leave,
        /// and a click opens the popout.
        /// </summary>
        private Control LogPopoutButton() {
            Color idle = Color.FromArgb(34, 48, 64);
            Color hover = Color.FromArgb(43, 61, 82);
            TextBox button = new TextBox {
                Dock = DockStyle.Fill,
                Text = "Popout",
                BackColor = idle,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(8, 3, 0, 3),
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                ReadOnly = true,
                ShortcutsEnabled = false,
                TabStop = false,
                TextAlign = HorizontalAlignment.Center
            };
            button.Click += delegate { PopOutLog(); };
            button.MouseEnter += delegate { button.BackColor = hover; };
            button.MouseLeave += delegate { button.BackColor = idle; };
            return button;
        }

        /// <summary>
        /// A padded one-column grid used as a section container. Callers set RowCount and add their
        /// own row styles.
        /// </summary>
        private TableLayoutPanel Card() {
            return new TableLayoutPanel {
                Dock = DockStyle.Fill,
                BackColor = panel,
                Padding = new Padding(16),
                ColumnCount = 1,
                RowCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) }
            };
        }

        private TableLayoutPanel SectionHeader(string title, string subtitle) {
            return new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                RowStyles = { new RowStyle(SizeType.Absolute, 24), new RowStyle(SizeType.Percent, 100) },
                Controls = { { SectionTitle(title), 0, 0 }, { ValueLabel(subtitle), 0, 1 } }
            };
        }

        private Label EyebrowLabel(string value) {
            return new Label { Dock = DockStyle.Fill, Text = value, ForeColor = accent, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        }

        private Label HeaderTitle(string value) {
            return new Label { Dock = DockStyle.Fill, Text = value, ForeColor = text, Font = new Font("Segoe UI", 20F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        }

        private Label HeaderStatusLabel(string value) {
            return new Label { Dock = DockStyle.Fill, Text = value, ForeColor = danger, Font = new Font("Segoe UI", 18F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
        }

        private Label SectionTitle(string value) {
            return new Label { Dock = DockStyle.Fill, Text = value, ForeColor = text, Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        }

        /// <summary>
        /// AutoSize false lets the containing grid row or dock setting decide the box height.
        /// </summary>
        private TextBox Field(string value) {
            return new TextBox {
                Dock = DockStyle.Fill,
                Text = value,
                BackColor = Color.FromArgb(9, 14, 21),
                ForeColor = text,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSize = false,
                Margin = new Padding(0, 3, 10, 3)
            };
        }

        private Label ValueLabel(string value) {
            return new Label { Dock = DockStyle.Fill, Text = value, ForeColor = muted, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(0, 0, 0, 0) };
        }

        private void AddLabel(TableLayoutPanel layout, string label, int column, int row) {
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = label, ForeColor = Color.FromArgb(202, 212, 224), Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, column, row);
        }

        private Button Button(string text, EventHandler click) {
            Button b = new Button {
                Dock = DockStyle.Fill,
                Text = text,
                BackColor = accent,
                ForeColor = Color.FromArgb(5, 18, 14),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(0, 3, 10, 3)
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(73, 229, 184);
            b.FlatAppearance.BorderSize = 1;
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Text that cannot be parsed gives 8787. Any parsed value, including 0 or a negative
        /// number, is returned unchanged.
        /// </summary>
        private int ParsePort() {
            int port;
            return int.TryParse(portBox.Text.Trim(), out port) ? port : 8787;
        }

        private static string GetSetting(Dictionary<string, string> settings, string key, string fallback) {
            string value;
            return settings.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>
        /// Accepts "true", "1" or "yes" in any case. Anything else, including null, is false.
        /// </summary>
        private static bool ToSettingBool(string value) {
            return String.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || String.Equals(value, "1", StringComparison.OrdinalIgnoreCase) || String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDefaultNodePath(string value) {
            return String.IsNullOrWhiteSpace(value) || String.Equals(value.Trim(), "node", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A lookup that tolerates null: a null dictionary or a missing key gives null, which the
        /// converters below turn into 0, false or "".
        /// </summary>
        private static object Get(Dictionary<string, object> obj, string key) {
            object value;
            return obj != null && obj.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Convert.ToBoolean accepts JSON booleans and the strings "true" and "false". A number
        /// counts as true when it is not zero.
        /// </summary>
        private static bool ToBool(object value) {
            return value != null && Convert.ToBoolean(value);
        }

        /// <summary>
        /// Clamps to the int range, so 5000000000 becomes 2147483647.
        /// </summary>
        private static int ToInt(object value) {
            if (value == null) return 0;
            long n = ToLong(value);
            if (n > Int32.MaxValue) return Int32.MaxValue;
            if (n < Int32.MinValue) return Int32.MinValue;
            return (int)n;
        }

        /// <summary>
        /// A value that cannot be converted, such as a non-numeric string, gives 0 instead of
        /// throwing. A fractional number is rounded by Convert.ToInt64.
        /// </summary>
        private static long ToLong(object value) {
            if (value == null) return 0;
            try { return Convert.ToInt64(value); } catch { return 0; }
        }

        /// <summary>
        /// Turns a JSON array, which JavaScriptSerializer returns as object[], into "a, b".
        /// Anything else gives "".
        /// </summary>
        private static string JoinArray(object value) {
            object[] values = value as object[];
            if (values == null) return "";
            List<string> parts = new List<string>();
            foreach (object v in values) parts.Add(Convert.ToString(v));
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes only embedded double quotes. JSON callers
        /// double backslashes before calling this. A null value throws.
        /// </summary>
        private static string Quote(string value) {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Builds a PowerShell single-quoted literal by doubling apostrophes, so it's becomes
        /// 'it''s'. Null becomes ''.
        /// </summary>
        private static string PsQuote(string value) {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Carries a check result from the worker thread to CompleteShardUpdateCheck. When
        /// HasUpdate is false, InstallerPath stays empty and Message holds either the up-to-date
        /// text or the failure text.
        /// </summary>
        private sealed class ShardUpdateResult {
            public bool HasUpdate;
            public string CurrentVersion = "";
            public string LatestVersion = "";
            public string InstallerPath = "";
            public string Message = "";
        }
    }
}
