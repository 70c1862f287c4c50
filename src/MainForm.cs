/*
 * Builds and wires the main window of this partial form. The constructor creates the buttons, sets
 * up language and update features, and builds the feature pages. It then assembles those pages
 * with the log drawer, status bar, top bar and sidebar, and hooks the grid, context menu, timer
 * and window events. Language support keeps menu check marks and every page's text in step with L
 * through the L.Changed event, rebuilding texts each time the mode changes. Preview mode adds a
 * demo adapter and does not persist the language choice.
 */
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
            // The icon is loaded from an embedded resource, and a clone is assigned because both
            // using blocks dispose the stream and the loaded icon when the line ends.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BMCKit.Icon")) using (var original = new Icon(stream)) Icon = (Icon)original.Clone();
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.Ui(9.5f);
            BackColor = Theme.Ground;
            StartPosition = FormStartPosition.CenterScreen;
            // Size limits come from the working area of the screen under the cursor. Each scaled
            // size is clamped to it, so if Theme.S(760) is larger than a 728-pixel working height,
            // the height becomes 728.
            var work = Screen.FromPoint(Cursor.Position).WorkingArea;
            MinimumSize = new Size(Math.Min(Theme.S(960), work.Width), Math.Min(Theme.S(640), work.Height));
            Size = new Size(Math.Min(Theme.S(1180), work.Width), Math.Min(Theme.S(760), work.Height));
            // Layout stays suspended until every page and bar has been added, so docking is worked
            // out once at ResumeLayout rather than after each Add.
            SuspendLayout();

            start = Btn(L.T("开始探测 IP", "Start IP probe"), ButtonKind.Primary, "\uE768");
            stop = Btn(L.T("停止", "Stop"));
            stop.Enabled = false;
            export = Btn(L.T("导出 CSV", "Export CSV"), ButtonKind.Secondary, "\uE896", ButtonSize.Small);
            export.Enabled = false;
            // This button shows only a glyph, so the tooltip on the next line is its only text.
            refresh = Btn("", ButtonKind.Secondary, "\uE72C");
            tips.SetToolTip(refresh, L.T("刷新网卡", "Refresh adapters"));
            admin = Btn(L.T("以管理员重开", "Restart as admin"), ButtonKind.Primary, "\uEA18", ButtonSize.Small);
            folder = new NavButton(L.T("历史记录", "History"), "\uE81C");
            help = new NavButton(L.T("使用说明", "User guide"), "\uE9CE");
            help.Click += (s, e) => { using (var d = new QuickGuideDialog()) d.ShowDialog(this); };
            // InitializeLanguage runs its change handler once at once; RefreshTexts returns early
            // then because listenPage is still null.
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
            // Page order fixes the indices SelectFeaturePage uses: 0 is the listen page, 1 DHCP, 2
            // defaults.
            pages.AddRange(new Panel[] { listenPage, dhcpPage, defaultsPage });
            var pageArea = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Ground };
            var pageHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Ground };
            // Every page starts hidden; SelectFeaturePage(0) below shows the first one.
            foreach (var page in pages) { page.Visible = false; pageHost.Controls.Add(page); }
            pageArea.Controls.Add(pageHost);
            // WinForms docks controls in reverse order of addition, so the fill-docked pageHost
            // added first gets whatever space the later bars leave.
            pageArea.Controls.Add(BuildLogDrawer());
            pageArea.Controls.Add(BuildStatusBar());
            pageArea.Controls.Add(BuildTopBar());
            Controls.Add(pageArea);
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
            // Before the menu opens, item states are refreshed from the selection, and the menu is
            // cancelled when Selected() finds no row.
            addressMenu.Opening += (s, e) => { SelectionChanged(); e.Cancel = Selected() == null; };
            grid.ContextMenuStrip = addressMenu;
            // A right-click moves the selection to the clicked row so the menu acts on it. A click
            // on the column header (row index -1) only clears the selection, which then cancels
            // the menu.
            grid.CellMouseDown += (s, e) => {
                if (e.Button == MouseButtons.Right) {
                    grid.ClearSelection();
                    if (e.RowIndex >= 0) {
                        grid.Rows[e.RowIndex].Selected = true;
                        // A click on the row header gives column index -1, which is clamped to the
                        // first column so CurrentCell stays valid.
                        grid.CurrentCell = grid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
                    }
                    SelectionChanged();
                }
            };
            // Double-clicking opens the row's finding in the browser. Header rows and rows whose
            // Tag is not a Finding are ignored, and item states are refreshed after the await.
            grid.CellDoubleClick += async (s, e) => {
                if (e.RowIndex < 0) return;
                var row = grid.Rows[e.RowIndex];
                var tag = row.Tag as Finding;
                if (tag == null) return;
                row.Selected = true;
                await OpenWeb(tag, false);
                SelectionChanged();
            };
            // Selection-dependent menu items start disabled; the Telnet entries are hidden.
            copy.Enabled = browser.Enabled = sshItem.Enabled = telnetItem.Enabled = forwardItem.Enabled = false;
            telnetItem.Available = false; selSsh.Enabled = selTelnet.Enabled = selTelnet.Visible = false;
            captureDirectory = Path.Combine(AppStorage.Root, "Captures");
            refresh.Click += (s, e) => RefreshAdapters();
            adapters.SelectedIndexChanged += (s, e) => AdapterChanged();
            admin.Click += (s, e) => Elevate(false);
            start.Click += async (s, e) => await StartProbe(false);
            stop.Click += StopClick;
            export.Click += ExportClick;
            folder.Click += FolderClick;
            grid.SelectionChanged += GridSelectionChanged;
            copy.Click += CopyClick;
            browser.Click += BrowserClick;
            brandDefaults.Click += BrandDefaultsClick;
            // The timer fires every 500 ms once started.
            timer.Interval = 500;
            timer.Tick += TimerTick;
            FormClosing += WindowClosing;
            Shown += WindowShown;
            UpdatePermission();
            // In preview a fixed demo adapter is added and selected, and the log says the data is
            // not real; otherwise the log shows probe instructions.
            if (preview) {
                adapters.Items.Add(new AdapterInfo { Name = L.T("以太网（演示网卡）", "Ethernet (demo adapter)"), State = "已连接", Mac = "02:00:00:00:00:01", Description = "USB Ethernet Adapter", IfIndex = 12, Ipv4Index = 12, Id = "{00000000-0000-0000-0000-000000000012}", Kind = System.Net.NetworkInformation.NetworkInterfaceType.Ethernet, Physical = true });
                adapters.SelectedIndex = 0;
                Log(L.T("界面预览 / 演示数据：不是本机真实抓包结果。实际采集需要管理员权限。", "Interface preview / demo data: not a real capture from this PC. Real capture needs administrator rights."));
            } else Log(L.T("点“开始探测 IP”后，再插入或重插管理口网线。需要修改网卡时会先询问你。\r\n网线接通后默认探测 60 秒，最多 600 秒；记录只保存在本机。设置了固定 IP 的设备不一定都能找到。", "Click \"Start IP probe\", then plug in or replug the management cable. You are asked before the adapter is changed.\r\nA probe runs 60 s from link-up by default, at most 600 s; records stay on this PC. Not every device with a fixed IP can be found."));
            Theme.Attach(this);
        }

        /// <summary>
        /// Each language menu item stores its mode in Tag, which the Opening handler reads back to
        /// set the check mark.
        /// </summary>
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
                // The first item also names the language Windows currently uses, looked up again
                // on each opening.
                languageMenu.Items[0].Text = L.F("跟随系统（{0}）", "Follow Windows ({0})", L.NativeName(L.SystemLanguage()));
            };
            languageButton.Click += (s, e) => ShowAbove(languageMenu, languageButton);
            // On each language change the button caption and tooltip are rebuilt, then all page
            // texts via RefreshTexts.
            EventHandler changed = (s, e) => {
                languageButton.Text = L.F("语言：{0}", "Language: {0}", L.Mode == LanguageMode.System ? L.F("跟随系统（{0}）", "Follow Windows ({0})", L.NativeName(L.Current)) : L.Mix(L.NativeName(L.Current)));
                tips.SetToolTip(languageButton, languageButton.Text);
                RefreshTexts();
            };
            changed(null, EventArgs.Empty);
            L.Changed += changed;
            // The handler is detached on dispose so L.Changed no longer calls into a disposed
            // form.
            Disposed += (s, e) => L.Changed -= changed;
        }
        static Txt LanguageName(LanguageMode mode) { return mode == LanguageMode.System ? L.T("跟随系统", "Follow Windows") : L.Mix(L.NativeName(mode)); }
        // 菜单锚定在按钮的上沿，向上弹出，避免贴近底边窗口时被裁切
        static void ShowAbove(ContextMenuStrip menu, Control button) {
            menu.Show(button, new Point(0, -Theme.S(4)), ToolStripDropDownDirection.AboveRight);
        }
        internal void ChooseLanguage(LanguageMode mode) {
            // The new mode applies at once. Saving is skipped in preview, and a failed save is
            // only logged, so the change still holds for this session.
            L.Use(mode); if (!preview) try { Settings.SaveLanguage(mode); } catch (Exception e) { Log(L.F("语言设置未能保存，下次启动仍按原设置：{0}", "The language choice could not be saved; the next start keeps the earlier one: {0}", e.Message)); }
        }

        // 语言切换后刷新所有页面文字
        void RefreshTexts() {
            // Does nothing before the pages exist or after the form is disposed.
            if (listenPage == null || IsDisposed) return;
            dhcpFactsShown = modifiedShown = "";
            // The selected profile is read before FillDefaults rebuilds the rows, then selected
            // again by matching each new row's Tag against it by reference.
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
