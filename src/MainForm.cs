using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit {
    public partial class MainForm : Form {
        public MainForm(bool isPreview) {
            preview = isPreview;
            Text = L.T("BMC Kit 1.6.0  ·  管理口IP工具箱 by TorbeLix", "BMC Kit 1.6.0  ·  by TorbeLix");
            // Clone keeps an icon that outlives both using blocks, which dispose the resource
            // stream and the icon loaded from it.
            using (var icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BMCKit.Icon")) using (var original = new Icon(icon)) Icon = (Icon)original.Clone();
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.Ui(9.5f);
            BackColor = Theme.Ground;
            StartPosition = FormStartPosition.CenterScreen;
            var work = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Both sizes are capped to the working area of the screen under the cursor, so the
            // window still fits a screen smaller than the scaled default.
            MinimumSize = new Size(Math.Min(Theme.S(960), work.Width), Math.Min(Theme.S(640), work.Height));
            Size = new Size(Math.Min(Theme.S(1180), work.Width), Math.Min(Theme.S(760), work.Height));
            // Layout is suspended until every page and bar is added, then resumed once at the end.
            SuspendLayout();

            start = Btn(L.T("开始探测 IP", "Start IP probe"), ButtonKind.Primary, "\uE768");
            stop = Btn(L.T("停止", "Stop"));
            stop.Enabled = false;
            export = Btn(L.T("导出 CSV", "Export CSV"), ButtonKind.Secondary, "\uE896", ButtonSize.Small);
            export.Enabled = false;
            refresh = Btn("", ButtonKind.Secondary, "\uE72C");
            tips.SetToolTip(refresh, L.T("刷新网卡", "Refresh adapters"));
            admin = Btn(L.T("以管理员重开", "Restart as admin"), ButtonKind.Primary, "\uEA18", ButtonSize.Small);
            folder = new NavButton(L.T("历史记录", "History"), "\uE81C");
            help = new NavButton(L.T("使用说明", "User guide"), "\uE9CE");
            help.Click += (s, e) => { using (var d = new QuickGuideDialog()) d.ShowDialog(this); };
            InitializeLanguage();
            InitializeUpdate();
            var feedback = new SideButton("\uED15") { Text = L.T("问题反馈", "Feedback") };
            feedbackButton = feedback;
            tips.SetToolTip(feedback, L.T("问题反馈：提交问题或建议", "Feedback: report a problem or suggest an idea"));
            feedback.Click += (s, e) => { using (var d = new FeedbackDialog()) d.ShowDialog(this); };
            Theme.Style(tips);
            Disposed += (s, e) => tips.Dispose();
            InitializeNetworkFeatures();
            InitializeDiscoveryFeatures();
            listenPage = BuildListenPage();
            InitializeDefaultsPage();
            pages.AddRange(new Panel[] { listenPage, dhcpPage, defaultsPage });
            var pageArea = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Ground };
            var pageHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Ground };
            // All pages start hidden; SelectFeaturePage(0) then shows just the first one.
            foreach (var page in pages) { page.Visible = false; pageHost.Controls.Add(page); }
            pageArea.Controls.Add(pageHost);
            // The fill host was added first, so the drawer, status bar and top bar added after it
            // take their edges and the pages get what remains.
            pageArea.Controls.Add(BuildLogDrawer());
            pageArea.Controls.Add(BuildStatusBar());
            pageArea.Controls.Add(BuildTopBar());
            Controls.Add(pageArea);
            // The sidebar is added after the page area for the same reason: it claims its edge
            // before the filled area.
            Controls.Add(BuildSidebar());
            SelectFeaturePage(0);
            ResumeLayout(true);

            addressMenu.Items.Add(copy);
            addressMenu.Items.Add(browser);
            addressMenu.Items.Add(sshItem);
            addressMenu.Items.Add(telnetItem);
            addressMenu.Items.Add(brandDefaults);
            addressMenu.Items.Add(new ToolStripSeparator());
            addressMenu.Items.Add(forwardItem);
            addressMenu.Items.Add(configure);
            addressMenu.Items.Add(clearSubnet);
            Theme.StyleMenu(addressMenu);
            // Refreshes item states on every opening and suppresses the menu when no row is
            // selected.
            addressMenu.Opening += (s, e) => { SelectionChanged(); e.Cancel = Selected() == null; };
            grid.ContextMenuStrip = addressMenu;
            // Right-click first moves the selection to the row under the pointer, so the menu acts
            // on that row.
            grid.CellMouseDown += (s, e) => {
                if (e.Button == MouseButtons.Right) {
                    grid.ClearSelection();
                    if (e.RowIndex >= 0) {
                        grid.Rows[e.RowIndex].Selected = true;
                        // The column index is -1 on the row header, which would not be a valid
                        // cell.
                        grid.CurrentCell = grid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
                    }
                    SelectionChanged();
                }
            };
            grid.CellDoubleClick += async (s, e) => {
                if (e.RowIndex < 0 || preview) return;
                var row = grid.Rows[e.RowIndex];
                var tag = row.Tag as Txt;
                if (tag == null) return;
                row.Selected = true;
                var opened = await TryOpenWebAddressAsync(tag.Ip);
                SelectionChanged();
                if (opened) Log(L.F("已打开网页 {0} ，如错误页面请检查本地IP配置。", "Opened web address {0}; check local IP settings if the page shows an error.", Original(tag.Ip)));
            };
            // These items stay disabled until a row is selected.
            copy.Enabled = browser.Enabled = sshItem.Enabled = telnetItem.Enabled = forwardItem.Enabled = false;
            telnetItem.Available = false; selSsh.Enabled = selTelnet.Enabled = selTelnet.Visible = false;
            captureDirectory = Path.Combine(AppStorage.Root, "Captures");
            if (!preview) backend.RecoveryDirectory = Path.Combine(Path.GetDirectoryName(captureDirectory), "CaptureState");
            backend.RecoveryMessage = message => Ui(() => Log(message));
            refresh.Click += (s, e) => RefreshAdapters();
            adapters.SelectedIndexChanged += (s, e) => AdapterChanged();
            admin.Click += (s, e) => Elevate(false);
            start.Click += async (s, e) => {
                if (preview) return;
                int order; string invisible;
                if (!WindowsPolicy.IsAdministrator(out order, out invisible)) { Log(L.T("请先用“以管理员重开”。", "Restart as administrator first.")); return; }
                var selected = Adapter();
                if (selected == null) return;
                var afterLink = SecondsValue();
                // The capture component must sit next to the executable; without it no run is
                // started.
                if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dumpcap.exe"))) { MessageBox.Show(L.T("程序包缺少抓包组件，请重新下载完整包。", "A capture component is missing. Download the complete package again."), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                if (!AllowSwitch(selected)) return;
                lock (networkLock) activeConfiguration = null;                       // 新会话按本次规则重新记录
                lock (portLock) foreach (var list in openPorts.Values) list.Clear(); // 上次会话的 0 / -1 缓存不沿用
                portsChecking.Clear(); portsTried.Clear(); sshUser = "";
                ApplyProbeSettings();
                var session = (await Persistence.ReadAsync()).Session;
                if (session != null && session.Active) {                            // 上次异常退出：先核对旧会话是否已彻底送达
                    // If the interrupted session cannot be stopped, the start is aborted before
                    // anything new is written.
                    var off = await backend.StopCaptureAsync(session);
                    if (!off) { MessageBox.Show(L.T("上次未完成的会话需要管理员权限清理，请先点“以管理员重开”。", "A previous interrupted session needs Administrator rights. Restart as administrator first."), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                    // Adapter settings are put back only when that session had changed them.
                    if (session.ChangedAdapter) await Restore.Async(session.Adapter, session.Prior);
                    if (session.Record != null && Directory.Exists(session.Record)) Directory.Delete(session.Record, true);
                    Persistence.CloseSession(session);
                }
                // The new session is marked active before capture begins, so an abnormal exit from
                // here on is found by the block above at the next start.
                await Persistence.WriteAsync(new CaptureSession { Active = true, Adapter = selected.Id, Started = DateTime.Now });
                // The token also names this run's capture file, for example
                // packets-<token>.pcapng.
                grid.Rows.Clear(); report = null; state = AppState.Opened; runToken = backend.NewToken(); Persistence.AttachBuffer(runToken);
                linkedRecorded = false; autoRow = ""; identifyWaiting.Clear(); identifyRequested.Clear();
                runClock = new RunClock(TimeForm.Seconds(afterLink));
                Persistence.BeginRun(selected.Name, subnetText.Text.Trim(), runClock.AfterLink, "", "");
                Persistence.Log(L.F("开始监听 {0} 。", "Listening on {0}.", selected.Name));
                if (string.IsNullOrEmpty(captureDirectory)) captureDirectory = Path.Combine(AppStorage.Root, "Captures");
                Directory.CreateDirectory(captureDirectory);
                capturePath = Path.Combine(captureDirectory, "packets-" + runToken + ".pcapng");
                captureClock.Reset(); captureClock.Start(); capturePath = backend.CapturePath = capturePath;
                // On failure the token becomes -1, which keeps the stop handler from logging
                // "Listening stopped".
                if (!await backend.StartCaptureAsync(selected.Name, capturePath, runToken)) { runToken = -1; backend.CapturePath = capturePath = ""; captureClock.Reset(); Persistence.Save(); Persistence.ClearSession(); }
                else if (await backend.ReadyAsync(capturePath)) {
                    backend.AddSelf(selected, subnetText.Text.Trim());
                    // Link state is polled every 500 ms when the backend reports Faster, otherwise
                    // every 1000 ms.
                    linkWatch.Interval = backend.Faster ? 500 : 1000;
                    linkWatch.Start();
                    LinkTimer(); linkTimerStarted = true; progress.Show(); timer.Start();
                } else { network.StartWatching(selected); await backend.StartListenAsync(capturePath, selected, subnetText.Text.Trim(), runToken, false, out order); linkWatch.Start(); }
            };
            // When stopping fails the state is left as it was, so another click retries.
            stop.Click += async (s, e) => { if (await backend.StopCaptureAsync()) { state = AppState.Opened; if (runToken != -1) Log(L.T("监听结束。", "Listening stopped.")); } else Log(L.T("未能完全停止后台组件，请再点一次。", "The background component was not fully stopped. Please click again.")); };
            export.Click += (s, e) => ExportCsv();
            folder.Click += (s, e) => OpenRecords();
            grid.SelectionChanged += (s, e) => SelectionChanged();
            copy.Click += (s, e) => CopyAddress(Selected());
            browser.Click += async (s, e) => { var row = Selected(); if (row != null && await TryOpenWebAddressAsync(row.Ip)) Log(L.F("已打开网页 {0} ，如错误页面请检查本地IP配置。", "Opened web address {0}; check local IP settings if the page shows an error.", Original(row.Ip))); SelectionChanged(); };
            brandDefaults.Click += (s, e) => ShowDefaultsFor(Selected());
            timer.Interval = 500;
            timer.Tick += async (s, e) => {
                LinkTimer();
                if (!backend.Live) ReportProcessLoss();
                await ConsumePending();
            };
            // e.Cancel must be set before the first await, since the close decision is taken when
            // the handler first returns.
            FormClosing += async (s, e) => {                                     // 先取得清理结果，未清干净即拒绝关闭
                if (!preview) {
                    // Listening ports are saved only when the user closes the window.
                    if (e.CloseReason == CloseReason.UserClosing) Settings.SaveLockedPorts(backend.Limits == null ? System.Linq.Enumerable.Empty<int>() : backend.Limits.UdpPorts);//保存当前锁定的监听端口供下次启动
                    CollectSnapshot();
                    var recoveryRunning = backend.HasRecoveryWork;
                    // 本窗口没有尚未结算的探测任务，也没有未交接的恢复工作时，
                    // 才允许悬挂句柄兜底；其余状态一律冷等待，保证网卡已被恢复
                    if (!parseSlot.HasCurrentTask && !backend.Active && !recoveryRunning && NativeResourceAccounting.Pending == 0) return;
                    e.Cancel = true;
                    // Timers are paused so no tick runs during cleanup; they restart below if
                    // cleanup fails.
                    timer.Stop(); linkWatch.Stop();
                    if (await backend.StopCaptureAsync()) {
                        Hide();
                        // The close was cancelled above, so the process is ended explicitly once
                        // cleanup has succeeded.
                        Dispose();
                        Environment.Exit(0);
                    }
                    // Reached only when stopping fails, since Environment.Exit does not return.
                    MessageBox.Show(L.T("监听组件正忙或工具未完成恢复，请稍后再关闭。", "The listener is busy or Windows changes have not finished restoring. Close the tool again in a moment."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    timer.Start(); linkWatch.Start();
                    return;
                }
            };
            Shown += async (s, e) => {
                // The update check runs off the UI thread and is not awaited.
                if (!preview) Task.Run(() => CheckForUpdates(0));
            };
            UpdatePermission();
            if (preview) {
                adapters.Items.Add(new AdapterInfo { Name = L.T("以太网（演示网卡）", "Ethernet (demo adapter)"), State = "已连接", Mac = "02:00:00:00:00:01", Description = "USB Ethernet Adapter", IfIndex = 12, Ipv4Index = 12, Id = "{00000000-0000-0000-0000-000000000012}", Kind = System.Net.NetworkInformation.NetworkInterfaceType.Ethernet, Physical = true });
                adapters.SelectedIndex = 0;
                Log(L.T("界面预览 / 演示数据：不是本机真实抓包结果。实际采集需要管理员权限。", "Interface preview / demo data: not a real capture from this PC. Real capture needs administrator rights."));
            } else Log(L.T("点“开始探测 IP”后，再插入或重插管理口网线。需要修改网卡时会先询问你。\r\n网线接通后默认探测 60 秒，最多 600 秒；记录只保存在本机。设置了固定 IP 的设备不一定都能找到。", "Click \"Start IP probe\", then plug in or replug the management cable. You are asked before the adapter is changed.\r\nA probe runs 60 s from link-up by default, at most 600 s; records stay on this PC. Not every device with a fixed IP can be found."));
            Theme.Attach(this);
        }

        void InitializeLanguage() {
            languageButton = new SideButton("\uE774");
            var options = new[] { LanguageMode.System, LanguageMode.English, LanguageMode.Chinese };
            foreach (var mode in options) {
                var chosen = mode;
                var item = new ToolStripMenuItem(LanguageName(mode)) { Tag = mode };
                item.Click += (s, e) => ChooseLanguage(chosen);
                languageMenu.Items.Add(item);
            }
            Theme.StyleMenu(languageMenu);
            languageMenu.ShowCheckMargin = true;
            languageMenu.Opening += (s, e) => {
                foreach (ToolStripMenuItem item in languageMenu.Items) {
                    var mode = (LanguageMode)item.Tag;
                    item.Checked = mode == L.Mode; item.Text = LanguageName(mode);
                }
                // Item 0 is LanguageMode.System, the first of the options above, and its text
                // names the current Windows language.
                languageMenu.Items[0].Text = L.F("跟随系统（{0}）", "Follow Windows ({0})", L.NativeName(L.SystemLanguage()));
            };
            languageButton.Click += (s, e) => ShowAbove(languageMenu, languageButton);
            EventHandler changed = (s, e) => {
                languageButton.Text = L.F("语言：{0}", "Language: {0}", L.Mode == LanguageMode.System ? L.F("跟随系统（{0}）", "Follow Windows ({0})", L.NativeName(L.Current)) : L.Mix(L.NativeName(L.Current)));
                tips.SetToolTip(languageButton, languageButton.Text);
                RefreshTexts();
            };
            // Runs once now to set the initial button text.
            changed(null, EventArgs.Empty);
            L.Changed += changed;
            // Unsubscribes so L.Changed no longer calls into a disposed form.
            Disposed += (s, e) => L.Changed -= changed;
        }
        static Txt LanguageName(LanguageMode mode) { return mode == LanguageMode.System ? L.T("跟随系统", "Follow Windows") : L.Mix(L.NativeName(mode)); }
        // 菜单锚定在按钮的上沿，向上弹出，避免贴近底边窗口时被裁切
        static void ShowAbove(ContextMenuStrip menu, Control button) {
            menu.Show(button, new Point(0, -Theme.S(4)), ToolStripDropDownDirection.AboveRight);
        }
        internal void ChooseLanguage(LanguageMode mode) {
            // The language is applied before saving, so a failed save only affects the next start;
            // preview never saves.
            L.Use(mode); if (!preview) try { Settings.SaveLanguage(mode); } catch (Exception e) { Log(L.F("语言设置未能保存，下次启动仍按原设置：{0}", "The language choice could not be saved; the next start keeps the earlier one: {0}", e.Message)); }
        }

        // 语言切换后刷新所有页面文字
        void RefreshTexts() {
            // The first call comes from InitializeLanguage, before listenPage exists, and is
            // skipped.
            if (listenPage == null || IsDisposed) return;
            // Clearing these cached texts makes them be rebuilt in the new language.
            dhcpFactsShown = modifiedShown = "";
            // The selected profile is kept so the same row can be reselected after FillDefaults
            // rebuilds the grid.
            var selectedProfile = SelectedProfile();
            FillDefaults();
            if (selectedProfile != null) foreach (DataGridViewRow row in defaultsGrid.Rows) if (row.Tag == selectedProfile) { defaultsGrid.ClearSelection(); row.Selected = true; }
            UpdateProfileDetail();
            FillFilters(); ShowReport(); UpdatePermission();
            if (adapters.SelectedItem is AdapterInfo a) AdapterTexts(a);
            adapters.Invalidate(); ControlsState(); PerformLayout();
        }

        FlatButton Btn(string text, ButtonKind kind = ButtonKind.Secondary, string glyph = null, ButtonSize size = ButtonSize.Normal) {
            return new FlatButton(text, kind, glyph, size);
        }
    }
}
