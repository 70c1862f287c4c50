using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace BmcKit {
    // The window's fields, and the reference page of factory-default management addresses.
    public partial class MainForm : Form {
        // ── Controls, menus and grids that the page builders lay out ──
        internal readonly ToolTip tips = new ToolTip();
        internal readonly ContextMenuStrip addressMenu = new ContextMenuStrip();
        internal readonly ContextMenuStrip languageMenu = new ContextMenuStrip();
        internal readonly ToolStripMenuItem copy = new ToolStripMenuItem(L.T("复制 IP", "Copy IP"));
        internal readonly ToolStripMenuItem browser = new ToolStripMenuItem(L.T("打开网页", "Open web"));
        internal readonly ToolStripMenuItem sshItem = new ToolStripMenuItem("SSH");
        internal readonly ToolStripMenuItem telnetItem = new ToolStripMenuItem("Telnet");
        internal readonly ToolStripMenuItem brandDefaults = new ToolStripMenuItem(L.T("查此品牌的默认账号", "Look up this brand's default account"));
        internal readonly ToolStripMenuItem forwardItem = new ToolStripMenuItem(L.T("经本机转发打开网页", "Open web through local forwarding"));
        internal ToolStripMenuItem configure, clearSubnet;
        internal readonly DataGridView grid = new DataGridView();
        internal readonly DataGridView leaseGrid = new DataGridView();
        // The dashed frame marks the adapter choice as the first thing to do.
        internal readonly ComboBox adapters = new DashedCombo();
        internal readonly Label status = new Label();
        internal readonly Label resultCount = new Label();
        internal readonly TextBox log = new TextBox();
        internal readonly SlimProgress progress = new SlimProgress();
        internal readonly SlimProgress runBar = new SlimProgress();
        internal readonly Chip modifiedChip = new Chip("", Tone.Warn);
        internal readonly Chip linkChip = new Chip("", Tone.Neutral);
        internal readonly Chip kindChip = new Chip("", Tone.Neutral);
        internal readonly NumericUpDown seconds = new NumericUpDown();
        internal readonly FactGrid dhcpFacts = new FactGrid();
        // The capture tick (500 ms) and the cable watch (1 s until a run sets its own pace).
        internal readonly Timer timer = new Timer { Interval = 500 };
        internal readonly Timer linkWatch = new Timer { Interval = 1000 };
        internal readonly List<Panel> pages = new List<Panel>();
        internal readonly List<NavButton> navigation = new List<NavButton>();

        // ── Controls the builders create ──
        internal FlatButton start, stop, export, refresh, admin, restore, dhcpStart, dhcpStop, dhcpRestore, logToggle, siteButton;
        internal FlatButton selOpen, selSsh, selTelnet, selCopy, selConfigure, selClear, missDefaults, missLookup;
        internal NavButton folder, help;
        internal SideButton languageButton, feedbackButton, updateButton;
        internal Label selectionLabel, scopeNote, runState, runTime, brandText;
        internal Panel logDrawer, listenPage, dhcpPage;
        internal Chip dhcpChip;
        internal BrandHeader brandHeader;
        internal Card brandCard;
        internal RowStyle brandRow;
        internal TableLayoutPanel sideIcons, runLine;
        internal TextBlock networkState;
        internal PlugDialog plugPrompt;

        // ── Reference page (InitializeDefaultsPage) ──
        internal Panel defaultsPage;
        internal DataGridView defaultsGrid;
        internal ComboBox defaultKind, defaultBrand;
        internal TextBox defaultSearch, subnetText;
        internal Label defaultDetail, scanState;
        internal FlatButton officialButton, scanSelected, scanAll, scanSubnet, scanStop;
        internal CheckBox directLink;
        // Set while the filter lists are rebuilt, so their own selection changes do not refill them.
        bool fillingFilters;

        // ── Services ──
        internal Backend backend = new Backend();
        internal NetworkManager network = new NetworkManager();
        internal readonly DhcpService dhcpService = new DhcpService();

        // ── State ──
        internal bool preview, busy, probing, running, watching, previewRunning, addressFound, closingNetwork;
        internal bool linkWasUp, linkAtCapture, opening, probeInFlight, refreshingLive, checkingUpdate;
        internal bool allowClose, closeAfterProbe, closeAsks;
        internal int currentPage, probeTotal, probeDone, probeResponded, snapshotFailures, duration;
        // Default probes run on this many lanes at once.
        internal int ProbeConcurrency = 8;
        internal int ResumeSeconds;
        internal double previewElapsed, nextSnapshot, nextIpv6Probe;
        internal AskKind? asking;
        internal Report report;
        internal HomeRun homeRun;
        internal DirectLinkPlan directPlan;
        internal RunClock runClock;
        internal DhcpEngine lastEngine;
        internal LiveCapture liveCapture;
        internal Task<Report> liveTask;
        // Starts completed, so the first identification does not wait and IdentifyIdle is never null.
        internal Task identifyChain = Task.FromResult(true);
        internal string captureDirectory, capturePath;
        internal string autoRow = "", sshUser = "", ElevationArguments = "", UpdateShown = "", modifiedShown = "", dhcpFactsShown = "";
        // Set by Program from --resume-listen; empty when no resume is pending.
        internal string ResumeAdapter = "";

        // ── Collections, locks, cancellation, clocks ──
        internal readonly Dictionary<string, HashSet<int>> openPorts = new Dictionary<string, HashSet<int>>();
        internal readonly HashSet<string> portsChecking = new HashSet<string>();
        internal readonly HashSet<string> portsTried = new HashSet<string>();
        internal readonly HashSet<string> identifyWaiting = new HashSet<string>();
        internal readonly HashSet<string> identifyRequested = new HashSet<string>();
        internal HashSet<string> captureLocals;
        internal readonly List<LocalWebForwarder> forwarders = new List<LocalWebForwarder>();
        internal readonly Dictionary<DefaultProfile, List<Txt>> probeResults = new Dictionary<DefaultProfile, List<Txt>>();
        internal readonly object networkLock = new object();
        // Cancelled when the window shuts the network down; identification runs stop with it.
        internal readonly CancellationTokenSource identifyCancel = new CancellationTokenSource();
        internal CancellationTokenSource defaultProbeCancel;
        internal readonly Stopwatch captureClock = new Stopwatch();

        // ── Test hooks: when set, each replaces the real prompt, tool or network effect ──
        internal Func<bool> AdminOverride;
        internal Func<string, DialogResult> AdminPromptOverride;
        internal Func<AddressDialog, DialogResult> AddressPromptOverride;
        internal Func<AskKind, string, bool> AskOverride;
        internal Func<IPAddress, int, string> BlockerOverride;
        internal Func<AdapterInfo, ProbeTarget, CancellationToken, string> DefaultProbeOverride;
        internal Action<DhcpEngine> DhcpStartOverride;
        internal Action<bool> ElevationOverride;
        internal Func<AdapterInfo, string, CancellationToken, List<string>> IdentifyOverride;
        internal Action<string, string> LaunchOverride;
        internal Func<bool> LinkOverride;
        internal Func<string, string> LoginOverride;
        internal Func<AdapterInfo, string, HashSet<int>> PortProbeOverride;
        internal Func<string, bool> ReachOverride;
        internal Func<List<KeyValuePair<string, string>>, DialogResult> RestorePromptOverride;
        internal Func<string[]> ToolsOverride;
        internal Func<UpdateInfo> UpdateOverride;
        internal Func<string, bool, bool> UpdatePromptOverride;

        // The kinds in the order the filter lists them.
        static readonly string[] KindOrder = { "服务器", "存储", "存储网络" };

        void InitializeUpdate() {
            updateButton = new SideButton("\uE895") { Text = L.F("检查更新（当前 {0}）", "Check for updates ({0})", Feedback.AppVersion) };
            tips.SetToolTip(updateButton, L.T("检查更新：查看是否有新版本", "Check for updates: see whether a newer version is out"));
            updateButton.Click += (s, e) => CheckUpdates();
        }

        void InitializeDefaultsPage() {
            var page = new StackPanel {
                Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Ground,
                Padding = Theme.Pad(24, 16, 24, 16), Spacing = Theme.S(12),
            };
            defaultsPage = page;

            // ── Probe area: buttons, subnet scan, the direct-link confirmation and the state line ──
            var probe = new Card { Spacing = Theme.S(8) };
            var title = Theme.Caption(L.T("探测出厂默认地址", "Probe factory-default addresses"), Theme.Ui(12f, FontStyle.Bold), Theme.Text);
            probe.Controls.Add(Theme.Bar(new Control[] { title }));
            probe.Controls.Add(new TextBlock(L.T(
                "为所选网卡临时添加候选网段的 IP，逐个检查下表中的默认地址是否有设备，不登录。没有回应的网段，临时 IP 自动删除；有回应的保留到点击底部“恢复网卡原设置”。",
                "The selected adapter temporarily gets an IP in each candidate subnet, and each default address in the list below is checked for a device. Nothing logs in. Temporary IPs in subnets with no answer are removed; those with an answer stay until \"Restore adapter\" at the bottom."),
                Theme.Ui(9.5f), Theme.Muted));
            scanSelected = Btn(L.T("探测所选", "Probe selected"), ButtonKind.Secondary, "\uE768", ButtonSize.Small);
            scanAll = Btn(L.T("探测列表中全部地址", "Probe all listed"), ButtonKind.Primary, "\uE768", ButtonSize.Small);
            subnetText = new TextBox { ForeColor = Theme.Text };
            Theme.Cue(subnetText, L.T("网段，如 192.168.1.0", "Subnet, e.g. 192.168.1.0"));
            scanSubnet = Btn(L.T("扫描网段", "Scan subnet"), ButtonKind.Secondary, "\uE721", ButtonSize.Small);
            tips.SetToolTip(scanSubnet, L.T("检查该网段（掩码 255.255.255.0）的每个地址上有没有设备，不登录", "Checks every address of the subnet (mask 255.255.255.0) for a device; nothing logs in"));
            scanStop = Btn(L.T("停止", "Stop"), ButtonKind.Danger, "\uE71A", ButtonSize.Small);
            var subnetBox = new FieldBox(subnetText, null, 180);
            subnetBox.Margin = Theme.Pad(16, 0, 8, 0);
            probe.Controls.Add(Theme.Flow(new Control[] { scanSelected, scanAll, subnetBox, scanSubnet, scanStop }));
            directLink = new CheckBox {
                Text = L.T("此功能只允许在当前网口直连管理口时使用：我确认所选网卡只用网线直连设备管理口，没有接入局域网。",
                    "Direct cable only: I confirm this adapter is cabled only to the device's management port, not to a LAN."),
                ForeColor = Theme.Danger, AutoSize = true, Font = Theme.Ui(9.5f), Margin = Theme.Pad(0, 2, 0, 0), UseMnemonic = false,
            };
            probe.Controls.Add(directLink);
            scanState = new Label { AutoSize = true, Font = Theme.Ui(9.5f), ForeColor = Theme.Text, Visible = false, UseMnemonic = false, Margin = Padding.Empty };
            // The state line appears only once there is something to say.
            scanState.TextChanged += (s, e) => scanState.Visible = scanState.Text.Length > 0;
            probe.Controls.Add(scanState);
            page.Controls.Add(probe);

            // ── Reference list: filters, the table and the selected entry's details ──
            var list = new Card { Padding = Theme.Pad(8), Spacing = Theme.S(6), MinimumSize = new Size(0, Theme.S(320)) };
            defaultKind = new FilterCombo { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(170), Margin = Theme.Pad(0, 0, 8, 0), BackColor = Theme.Surface, ForeColor = Theme.Text };
            defaultBrand = new FilterCombo { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(170), Margin = Theme.Pad(0, 0, 8, 0), BackColor = Theme.Surface, ForeColor = Theme.Text };
            defaultSearch = new TextBox { ForeColor = Theme.Text };
            Theme.Cue(defaultSearch, L.T("搜索型号、地址或账号", "Search model, address or account"));
            officialButton = Btn(L.T("查看官方说明", "Vendor docs"), ButtonKind.Secondary, "\uE8A7", ButtonSize.Small);
            var filters = Theme.Bar(new Control[] { defaultKind, defaultBrand, new FieldBox(defaultSearch, "\uE721", 260) }, officialButton);
            filters.Padding = Theme.Pad(4, 4, 4, 4);
            list.Controls.Add(filters);

            defaultsGrid = new DataGridView {
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            Theme.StyleGrid(defaultsGrid);
            Txt[] heads = { L.T("系列 / 型号", "Series / model"), L.T("默认地址", "Default address"), L.T("默认用户名", "Default user"), L.T("默认密码", "Default password"), L.T("探测结果", "Probe result") };
            float[] weights = { 260, 170, 110, 130, 200 };
            for (int i = 0; i < heads.Length; i++) {
                int c = defaultsGrid.Columns.Add("d" + i, heads[i]);
                defaultsGrid.Columns[c].FillWeight = weights[i];
            }
            defaultsGrid.Columns[1].DefaultCellStyle.Font = Theme.Mono(9f);
            // Several probe results of one entry stand on separate lines.
            defaultsGrid.Columns[4].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            defaultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            defaultsGrid.Height = Theme.S(260);
            list.Controls.Add(defaultsGrid);
            list.FillChild = defaultsGrid;
            defaultDetail = new Label { AutoSize = true, Font = Theme.Ui(9.5f), ForeColor = Theme.Text, UseMnemonic = false, Margin = Theme.Pad(6, 4, 6, 2) };
            list.Controls.Add(defaultDetail);
            page.Controls.Add(list);
            page.FillChild = list;

            defaultKind.SelectedIndexChanged += (s, e) => { if (fillingFilters) return; FillFilters(); FillDefaults(); };
            defaultBrand.SelectedIndexChanged += (s, e) => { if (!fillingFilters) FillDefaults(); };
            defaultSearch.TextChanged += (s, e) => FillDefaults();
            defaultsGrid.SelectionChanged += (s, e) => { UpdateProfileDetail(); DefaultsControls(); };
            directLink.CheckedChanged += (s, e) => DefaultsControls();
            subnetText.TextChanged += (s, e) => DefaultsControls();
            officialButton.Click += (s, e) => OpenOfficialSources();
            scanSelected.Click += (s, e) => ProbeSelectedDefaults();
            scanAll.Click += (s, e) => ProbeDefaults();
            scanSubnet.Click += (s, e) => ScanSubnet();
            scanStop.Click += (s, e) => { if (defaultProbeCancel != null) defaultProbeCancel.Cancel(); DefaultsControls(); };
            FillFilters();
            FillDefaults();
        }

        /// <summary>
        /// Rebuilds the kind and brand lists with their counts in the current language. The brand
        /// list counts only the chosen kind; each list keeps its choice while that entry is still
        /// listed and falls back to "all" otherwise.
        /// </summary>
        void FillFilters() {
            string kind = FilterKey(defaultKind), brand = FilterKey(defaultBrand);
            var all = DefaultProfiles.All;
            var kinds = new List<FilterItem> { new FilterItem("", L.F("全部类别（{0}）", "All kinds ({0})", all.Count)) };
            foreach (string k in all.Select(p => p.Kind).Distinct().OrderBy(k => Array.IndexOf(KindOrder, k) < 0 ? int.MaxValue : Array.IndexOf(KindOrder, k)))
                kinds.Add(new FilterItem(k, L.F("{0}（{1}）", "{0} ({1})", L.D(k), all.Count(p => p.Kind == k))));
            if (kinds.All(x => x.Key != kind)) kind = "";
            var ofKind = all.Where(p => kind.Length == 0 || p.Kind == kind).ToList();
            var brands = new List<FilterItem> { new FilterItem("", L.F("全部品牌（{0}）", "All brands ({0})", ofKind.Count)) };
            // Brands come in the reference order, mainstream ones first.
            foreach (var group in DefaultProfiles.ListOrder(ofKind).GroupBy(DefaultProfiles.Brand))
                brands.Add(new FilterItem(group.Key, L.F("{0}（{1}）", "{0} ({1})", BrandName(group.Key, group.First()), group.Count())));
            if (brands.All(x => x.Key != brand)) brand = "";
            fillingFilters = true;
            try {
                Refill(defaultKind, kinds, kind);
                Refill(defaultBrand, brands, brand);
            } finally { fillingFilters = false; }
        }

        static void Refill(ComboBox box, List<FilterItem> items, string key) {
            box.BeginUpdate();
            box.Items.Clear();
            box.Items.AddRange(items.ToArray());
            box.SelectedIndex = items.FindIndex(x => x.Key == key);
            box.EndUpdate();
        }

        /// <summary>
        /// A brand written in Chinese is shown in English as the first word of its entry's English
        /// model name.
        /// </summary>
        static Txt BrandName(string brand, DefaultProfile sample) {
            string english = brand;
            if (brand.Any(c => c > 0x2E7F) && sample.English != null && sample.English.Length > 0 && sample.English[0].Trim().Length > 0)
                english = sample.English[0].Trim().Split(' ')[0];
            return new Txt(brand, english, true);
        }

        /// <summary>The key of the chosen filter entry; "" for "all" or no choice.</summary>
        string FilterKey(ComboBox box) {
            var item = box == null ? null : box.SelectedItem as FilterItem;
            return item == null ? "" : item.Key;
        }

        /// <summary>
        /// Lists the entries that pass the filters, in reference order, with the probe results of
        /// this session. The entry chosen before stays chosen while it is listed; otherwise the
        /// first row is.
        /// </summary>
        void FillDefaults() {
            var chosen = SelectedProfile();
            defaultsGrid.Rows.Clear();
            foreach (DefaultProfile p in DefaultProfiles.ListOrder(FilteredDefaults())) {
                List<Txt> results;
                string state = probeResults.TryGetValue(p, out results) ? string.Join("\r\n", results.Select(x => (string)x))
                    : p.Addresses.Length == 0 ? ReferenceOnly : "";
                var row = defaultsGrid.Rows[defaultsGrid.Rows.Add(ProfileText(p, 0, p.Model), ProfileText(p, 1, p.AddressText), ProfileText(p, 2, p.User), ProfileText(p, 3, p.Password), state)];
                row.Tag = p;
            }
            defaultsGrid.ClearSelection();
            var keep = defaultsGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag == chosen)
                ?? (defaultsGrid.Rows.Count > 0 ? defaultsGrid.Rows[0] : null);
            if (keep != null) keep.Selected = true;
            UpdateProfileDetail();
            DefaultsControls();
        }

        /// <summary>
        /// An entry's column text in the current language: the catalogue's own text in Chinese,
        /// its English field in English (Model, AddressText, User, Password in that order).
        /// </summary>
        static string ProfileText(DefaultProfile p, int field, string chinese) {
            if (L.Current == LanguageMode.English && p.English != null && field < p.English.Length) return p.English[field];
            return chinese ?? "";
        }

        DefaultProfile SelectedProfile() {
            if (defaultsGrid == null || defaultsGrid.SelectedRows.Count == 0) return null;
            return defaultsGrid.SelectedRows[0].Tag as DefaultProfile;
        }

        /// <summary>
        /// Shows the reference list for one brand: every kind, no search, the brand chosen when the
        /// list has it. An empty or unknown brand shows all brands.
        /// </summary>
        void ShowBrand(string brand) {
            fillingFilters = true;
            try {
                if (defaultKind.Items.Count > 0) defaultKind.SelectedIndex = 0;
                if (defaultBrand.Items.Count > 0) defaultBrand.SelectedIndex = 0;
            } finally { fillingFilters = false; }
            FillFilters();
            fillingFilters = true;
            try {
                int index = defaultBrand.Items.Cast<FilterItem>().ToList().FindIndex(x => x.Key == (brand ?? ""));
                defaultBrand.SelectedIndex = Math.Max(0, index);
                defaultSearch.Text = "";
            } finally { fillingFilters = false; }
            FillDefaults();
        }
    }

    public static class GuiSupport {
        /// <summary>
        /// Search text as the reference filter compares it: trimmed, full-width letters, digits and
        /// spaces turned half-width, runs of white space made one space.
        /// </summary>
        public static string NormalizeSearch(string text) {
            if (string.IsNullOrEmpty(text)) return "";
            var chars = text.Select(c => c == '\u3000' ? ' ' : c >= '\uFF01' && c <= '\uFF5E' ? (char)(c - 0xFEE0) : c).ToArray();
            return string.Join(" ", new string(chars).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
