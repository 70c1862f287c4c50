/*
 * Drives the direct-cable workflow of the main form. It reads link state, merges live-capture
 * snapshots into the report, and tracks which service ports each found device has open. It also
 * opens SSH, Telnet and web access through local forwarders, asks the consent questions for DHCP
 * and default-address probing, and builds the DHCP page with its lease grid. DirectLinkTick is the
 * per-tick step: it asks directPlan for one action and turns it into a log line, a prompt, a
 * cancellation or a probe. Consent questions set the shared asking field, which holds further plan
 * actions until the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace BmcKit {
    // A built-in DHCP server for BMC/storage boards that request their
    // address by DHCP. Only used on an isolated direct-attach adapter, where
    // nobody else answers DHCP — running it on a LAN would fight the real server.
    public partial class MainForm : Form {
        /// <summary>
        /// Matches the adapter by Id ignoring case; an Id that no current interface has gives
        /// false, the same as a link that is down.
        /// </summary>
        static bool LinkUp(string id) {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            return nic != null && nic.OperationalStatus == OperationalStatus.Up;
        }

        /// <summary>
        /// True while a consent question is open or a probe is running.
        /// </summary>
        bool RunHeld => asking.HasValue || probing;

        /// <summary>
        /// Safe to call when no live capture runs. The first snapshot becomes the report itself and
        /// later ones are merged into it, so results found earlier are kept.
        /// </summary>
        void DrainLiveCapture() {
            if (liveCapture == null) return;
            var snap = liveCapture.Snapshot();
            if (snap != null) {
                if (report == null) report = snap;
                else report.MergeSnapshot(snap);
                ShowReport();
            }
            string failure = liveCapture.Failure;
            // Once the capture reports a failure it is disposed and dropped, and nextSnapshot goes
            // back to 0 so snapshot refresh takes over.
            if (failure != null) {
                Log(L.F("实时流已中断，恢复快照刷新：{0}", "Live output stopped; back to snapshot refresh: {0}", failure));
                liveCapture.Dispose();
                liveCapture = null;
                nextSnapshot = 0;
            }
        }

        /// <summary>
        /// Keys port results by normalized MAC plus IP, so one MAC seen at two addresses keeps two
        /// separate port sets.
        /// </summary>
        static string PortKey(Finding f) {
            return Decoder.NormalizeMac(f.Mac) + "|" + f.Ip;
        }

        /// <summary>
        /// Null means no scan result is recorded for this device (or no device), which the callers
        /// treat differently from an empty set.
        /// </summary>
        HashSet<int> KnownPorts(Finding f) {
            HashSet<int> ports;
            if (f == null || !openPorts.TryGetValue(PortKey(f), out ports)) return null;
            return ports;
        }

        /// <summary>
        /// With no scan result SSH is still offered; once ports are known it is offered only if the
        /// SSH port was found open.
        /// </summary>
        bool OffersSsh(Finding f) {
            var ports = KnownPorts(f);
            return ports == null || ports.Contains(RemoteAccess.Ssh);
        }

        /// <summary>
        /// Telnet is the opposite: it is offered only when a scan result exists and lists the
        /// Telnet port.
        /// </summary>
        bool OffersTelnet(Finding f) {
            var ports = KnownPorts(f);
            return ports != null && ports.Contains(RemoteAccess.Telnet);
        }

        /// <summary>
        /// Scopes the peer to the adapter and picks a matching local source address. IPv4 peers use
        /// the adapter's IPv4 index, other peers use IfIndex.
        /// </summary>
        static HashSet<int> ProbePorts(AdapterInfo a, string ip) {
            var peer = Discovery.ScopedAddress(ip, a.IfIndex);
            var local = Discovery.LocalSource(a, peer);
            return RemoteAccess.OpenPorts(peer, local,
                peer.AddressFamily == AddressFamily.InterNetwork ? a.Ipv4Index : a.IfIndex,
                RemoteAccess.ServicePorts, 1500);
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, preview mode blocks the check only when no
        /// PortProbeOverride is set.
        /// </summary>
        void CheckPortsOnce(Finding f) {
            var a = adapters.SelectedItem as AdapterInfo;
            if (f == null || a == null || closingNetwork || preview && PortProbeOverride == null) return;
            string key = PortKey(f);
            // Each device key is scanned at most once: not when results exist, not while a check
            // is in flight, and not after a previous try.
            if (openPorts.ContainsKey(key) || portsChecking.Contains(key) || portsTried.Contains(key)) return;
            CheckPortsQuietly(a, f);
        }

        /// <summary>
        /// BlockerOverride, when set, replaces all the checks below. An IPv6 link-local peer counts
        /// as routed without a route lookup.
        /// </summary>
        string DirectBlocker(AdapterInfo a, IPAddress peer, int port, bool web) {
            if (BlockerOverride != null) return BlockerOverride(peer, port);
            bool v4 = peer.AddressFamily == AddressFamily.InterNetwork;
            bool linkLocal = !v4 && peer.IsIPv6LinkLocal;
            bool routed = linkLocal || RemoteAccess.RoutesVia(peer, v4 ? a.Ipv4Index : a.IfIndex);
            // The system proxy is looked up only for web access to a routed peer that is not
            // link-local; otherwise an empty string is passed on.
            string proxy = web && !linkLocal && routed
                ? RemoteAccess.SystemProxy(new Uri(RemoteAccess.WebUrl(RemoteAccess.UrlHost(peer), port)))
                : "";
            return RemoteAccess.Blocker(linkLocal, routed, proxy, web);
        }

        void Launch(string file, string arguments) {
            if (LaunchOverride != null) {
                LaunchOverride(file, arguments);
                return;
            }
            // UseShellExecute lets the file be anything the shell can open, not only an
            // executable.
            Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true });
        }

        /// <summary>
        /// At most 8 forwarders may exist. The list is emptied only by CloseForwarders, so the
        /// ninth call throws until then.
        /// </summary>
        LocalWebForwarder Forward(AdapterInfo a, IPAddress peer, int port) {
            if (forwarders.Count >= 8)
                throw new InvalidOperationException(L.T("已打开 8 个本机转发入口，请退出软件清理后重试。", "8 local forwarders are already open; exit the program to clear them and try again."));
            var local = Discovery.LocalSource(a, peer);
            var fw = new LocalWebForwarder(peer, port, local,
                peer.AddressFamily == AddressFamily.InterNetwork ? a.Ipv4Index : a.IfIndex);
            // Forwarder errors are routed through Ui before they are logged.
            fw.OnError = message => Ui(() => { Log(L.F("本机转发：{0}", "Local forwarding: {0}", message)); });
            forwarders.Add(fw);
            return fw;
        }

        /// <summary>
        /// Returns null when the dialog is cancelled. An accepted name is stored in sshUser and
        /// pre-filled the next time.
        /// </summary>
        string AskSshUser(string ip) {
            if (LoginOverride != null) return LoginOverride(ip);
            using (var dlg = new LoginDialog(ip, sshUser)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                sshUser = dlg.User;
                return sshUser;
            }
        }

        void MissingClient(bool telnet) {
            string text = RemoteAccess.MissingClient(telnet);
            // Only the text before the first carriage return goes to the log; the message box
            // shows the full text.
            Log(text.Split('\r')[0]);
            MessageBox.Show(this, text, Brand.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Disposes every forwarder before clearing the list, so Forward can open up to 8 again.
        /// </summary>
        void CloseForwarders() {
            foreach (var fw in forwarders) fw.Dispose();
            forwarders.Clear();
        }

        /// <summary>
        /// Physical must not be explicitly false; a null (unknown) value still counts as wired. The
        /// adapter must also have an IPv4 index above 0 and be Ethernet.
        /// </summary>
        static bool Wired(AdapterInfo a) {
            return a != null && a.Ipv4Index > 0 && a.Kind == NetworkInterfaceType.Ethernet && a.Physical != false;
        }

        void DirectLinkControls() {
            // Does nothing until missDefaults has been created.
            if (missDefaults == null) return;
            missDefaults.Enabled = !busy && !backend.OwnsCapture && !probing && adapters.SelectedItem != null;
        }

        /// <summary>
        /// Returns the six texts in the order AskDialog reads them: title, heading, details,
        /// warning, accept label, decline label. plan[0] is the laptop address, plan[1] the device
        /// address and plan[2] the mask.
        /// </summary>
        static Txt[] DhcpQuestion(string adapter, string mac, string[] plan) {
            return new[] {
                L.T("设备在请求 IP 地址", "The device asks for an IP address"),
                L.T("管理口正在请求 IP 地址，是否由本机分配？", "The management port is asking for an IP address. Assign one from this laptop?"),
                L.F("设备 MAC：{0}（{1}）\r\n\r\n选择“开启并分配”后：\r\n· 网卡“{2}”的 IPv4 临时改为 {3}（掩码 {5}），设备将分配到 {4}。\r\n· 只服务这台设备，不提供网关和 DNS。\r\n· 点底部“恢复网卡原设置”可撤销；退出软件时也会询问。",
                    "Device MAC: {0} ({1})\r\n\r\nIf you choose \"Start and assign\":\r\n· Adapter \"{2}\" temporarily gets IPv4 {3} (mask {5}), and the device gets {4}.\r\n· Only this device is served; no gateway or DNS is offered.\r\n· \"Restore adapter\" at the bottom undoes it; you are also asked on exit.",
                    mac, L.D(MacVendors.Lookup(mac)), L.Now(adapter), plan[0], plan[1], plan[2]),
                L.T("请确认这块网卡只用网线直连设备管理口，没有接入局域网。", "Make sure this adapter is cabled only to the device's management port, not to a LAN."),
                L.T("开启并分配", "Start and assign"),
                L.T("暂不开启", "Not now"),
            };
        }

        /// <summary>
        /// afterRun changes the heading, adds a bullet saying a new run starts, and turns the
        /// decline label from "Keep listening" into "Cancel".
        /// </summary>
        static Txt[] DefaultsQuestion(string adapter, int targets, bool afterRun) {
            return new[] {
                L.T("探测默认管理 IP", "Probe default IPs"),
                afterRun
                    ? L.T("没有找到设备地址，是否探测默认管理 IP？", "No device address was found. Probe the default IPs?")
                    : L.F("网线接通 {0} 秒仍未发现设备 IPv4，是否探测默认管理 IP？", "No device IPv4 {0} s after the link came up. Probe the default IPs?", 20.0),
                L.F("设备可能使用出厂默认的固定地址，接通后也不会主动告知，只靠等待可能找不到。\r\n\r\n选择“探测默认地址”后：\r\n· 为网卡“{0}”临时添加参考表中各候选网段的 IP，逐个检查 {1} 个候选地址，不登录。\r\n· 添加 IP 前会先确认没有被占用；没有设备回应的网段，临时 IP 自动删除；有回应的保留到点击“恢复网卡原设置”。{2}",
                    "The device may use a factory-default fixed address and not announce it after the link comes up, so waiting alone may not find it.\r\n\r\nIf you choose \"Probe default addresses\":\r\n· Adapter \"{0}\" temporarily gets an IP in each candidate subnet of the reference table, and the {1} candidate addresses are checked one by one. Nothing logs in.\r\n· Each IP is checked as unused before it is added. Temporary IPs in subnets with no answer are removed; those with an answer stay until \"Restore adapter\".{2}",
                    L.Now(adapter), targets,
                    afterRun
                        ? L.T("\r\n· 会重新开始一次探测，网线接通后立即探测默认地址。", "\r\n· A new probe run starts and probes the default addresses as soon as the link is up.")
                        : L.Mix("")),
                L.T("如果网线接的是局域网而不是设备管理口，临时 IP 可能与局域网设备冲突。请确认此网卡只直连管理口。", "If the cable goes to a LAN rather than the management port, the temporary IPs may conflict with devices there. Make sure this adapter is cabled only to the management port."),
                L.T("探测默认地址", "Probe default addresses"),
                afterRun ? L.T("取消", "Cancel") : L.T("继续监听", "Keep listening"),
            };
        }

        /// <summary>
        /// Maps the array by position, so both question builders must keep the six-entry order.
        /// </summary>
        static ConsentDialog AskDialog(Txt[] q) {
            return new ConsentDialog(q[0], q[1], q[2], q[3], q[4], q[5]);
        }

        /// <summary>
        /// "dhcp" gives the DHCP question with fixed sample values. "after" gives the after-run
        /// defaults question, and any other kind gives the defaults question shown while still
        /// listening.
        /// </summary>
        internal static Txt[] AskPreviewText(string kind) {
            string adapter = L.T("以太网（演示网卡）", "Ethernet (demo adapter)");
            if (kind != "dhcp")
                return DefaultsQuestion(adapter, DefaultProfiles.Targets(DefaultProfiles.All).Count, kind == "after");
            return DhcpQuestion(adapter, "02:00:00:00:00:02", new[] { "192.168.70.1", "192.168.70.100", "255.255.255.0" });
        }

        internal static ConsentDialog AskPreview(string kind) {
            return AskDialog(AskPreviewText(kind));
        }

        /// <summary>
        /// Sets asking before closing the plug prompt and refreshing home, so RunHeld is true for
        /// the whole time the dialog is open.
        /// </summary>
        bool Ask(AskKind kind, Txt[] q) {
            asking = kind;
            ClosePlugPrompt();
            UpdateHome();
            try {
                if (AskOverride != null)
                    return AskOverride(kind, string.Join("\r\n", q.Select(x => (string)x)));
                using (var dlg = AskDialog(q))
                    return dlg.ShowDialog(this) == DialogResult.OK;
            } finally {
                asking = null;
                if (!IsDisposed) UpdateHome();
            }
        }

        /// <summary>
        /// A no-op apart from closing the plug prompt when no plan is active.
        /// </summary>
        void EndDirectLink() {
            ClosePlugPrompt();
            if (directPlan == null) return;
            // The default probe is cancelled only if this plan started it and a probe is still
            // running.
            if (directPlan.DefaultsStarted && probing && defaultProbeCancel != null) defaultProbeCancel.Cancel();
            if (homeRun != null) {
                homeRun.Finished = true;
                homeRun.Elapsed = captureClock.Elapsed;
                homeRun.DefaultsStarted = directPlan.DefaultsStarted;
            }
            // Clearing directPlan makes DirectLinkTick return early from now on; discovered
            // results stay in the report.
            directPlan = null;
            Log(L.T("探测已结束。已发现的地址和识别线索保留；网卡修改可点击底部“恢复网卡原设置”撤销。", "The probe has ended. Addresses and identity hints found are kept; \"Restore adapter\" at the bottom undoes any adapter changes."));
        }

        void DirectLinkTick(double now, bool linkUp) {
            var a = adapters.SelectedItem as AdapterInfo;
            if (a == null || closingNetwork || directPlan == null) return;
            // Link assessment is redone from the current report on every tick.
            LinkAssessment link = DirectLink.Assess(report);
            // No plan step is taken while a question is open or the adapter is not wired Ethernet;
            // identification below still runs.
            if (!asking.HasValue && Wired(a)) {
                switch (directPlan.Next(report, link, now, linkUp, dhcpService.Running, probing)) {
                case DirectAction.AskReplug:
                    Log(L.F("网线在开始前已插着，监听 {0} 秒仍没有设备 IPv4，请拔下网线再重新插入。", "The cable was in before Start and {0} s of listening found no device IPv4: unplug the cable and plug it back in.", 10.0));
                    ShowPlugPrompt(true);
                    break;
                case DirectAction.CancelProbe:
                    if (defaultProbeCancel != null && !defaultProbeCancel.IsCancellationRequested) {
                        Log(L.T("设备在请求 IP 地址，停止默认地址探测。", "The device asks for an IP address: stopping the default-address probe."));
                        defaultProbeCancel.Cancel();
                    }
                    break;
                // The offered flag and asking are set before the dialog is deferred through Ui.
                // The next tick then sees asking and takes no further plan action while the
                // question is pending.
                case DirectAction.OfferDhcp:
                    directPlan.DhcpOffered = true;
                    asking = AskKind.Dhcp;
                    Ui(() => { OfferDhcp(a); });
                    break;
                case DirectAction.OfferDefaults:
                    directPlan.DefaultsOffered = true;
                    asking = AskKind.Defaults;
                    Ui(() => { OfferDefaults(a); });
                    break;
                case DirectAction.ProbeDefaults:
                    directPlan.DefaultsStarted = true;
                    Log(L.T("按你的选择，开始探测参考表中的默认地址。", "As you chose, probing the reference table's default addresses."));
                    // Probes every profile and all of their targets, starting with an empty
                    // dictionary.
                    DefaultProfileProbe(a, DefaultProfiles.All.ToList(), DefaultProfiles.Targets(DefaultProfiles.All), new Dictionary<string, string>());
                    break;
                }
            }
            if (link.AllowsProbing) {
                // Queues identification only for devices the report has no identity for yet.
                foreach (var f in directPlan.ToIdentify(report))
                    if (report.IdentityFor(f.Mac).Length == 0) QueueIdentify(a, f.Mac, f.Ip);
            }
        }

        /// <summary>
        /// Builds the adapter menu items, the restore and DHCP buttons, and the whole DHCP page,
        /// then wires their click handlers.
        /// </summary>
        void InitializeNetworkFeatures() {
            configure = new ToolStripMenuItem(L.T("当前网卡配置同网段 IP…", "Add same-subnet IP to the adapter…"));
            clearSubnet = new ToolStripMenuItem(L.T("清除当前网卡此网段 IP…", "Clear the adapter's IPs in this subnet…"));
            restore = Btn(L.T("恢复网卡原设置", "Restore adapter"), ButtonKind.Primary, "\uE72C", ButtonSize.Small);
            dhcpStart = Btn(L.T("启动 DHCP 服务器…", "Start DHCP server…"), ButtonKind.Primary, "\uE768");
            dhcpStop = Btn(L.T("停止 DHCP 服务器", "Stop DHCP server"), ButtonKind.Danger, "\uE71A");
            dhcpRestore = Btn(L.T("恢复网卡原设置", "Restore adapter"), ButtonKind.Secondary);
            // Stop, restore and same-subnet configure start disabled.
            dhcpStop.Enabled = restore.Enabled = configure.Enabled = false;
            networkState = new TextBlock(L.T("DHCP 未启动 · 开启后等待设备请求地址；分配结果同步显示在“探测 IP 地址”页。探测 IP 时收到设备的 DHCP 请求，也会询问是否在此开启。", "DHCP is off · once started it waits for the device to ask; leases also show on the Find IP address page. When an IP probe sees the device ask for DHCP, you are asked whether to start it here."), Theme.Ui(9.5f), Theme.Muted);

            // ── DHCP server page ───────────────────────────────────────────
            var dhcpPage = new StackPanel {
                Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Ground,
                Padding = Theme.Pad(24, 20, 24, 20), Spacing = Theme.S(16),
            };
            this.dhcpPage = dhcpPage;
            var dh = new Card { Spacing = Theme.S(10) };
            dhcpChip = new Chip(L.T("未启动", "Off"), Tone.Neutral, false);
            var dhTitle = Theme.Caption(L.T("本机 DHCP 服务器", "Built-in DHCP server"),
                Theme.Ui(15f, FontStyle.Bold), Theme.Text);
            dhTitle.Margin = Theme.Pad(0, 0, 12, 0);
            dh.Controls.Add(Theme.Bar(new Control[] { dhTitle, dhcpChip }));
            dh.Controls.Add(new TextBlock(L.T(
                "为用 DHCP 获取地址的 BMC 或存储管理口分配 IP。仅限网线直连设备时使用；会临时替换所选网卡的 IPv4，可用“恢复网卡原设置”还原。",
                "Gives an IP to a BMC or storage management port that uses DHCP. Use it only over a direct cable to the device; it temporarily replaces the adapter's IPv4, which \"Restore adapter\" undoes."),
                Theme.Ui(10f), Theme.Muted));
            // Values under these three keys are shown in a monospaced font.
            dhcpFacts.MonoKeys.UnionWith(new string[] {
                L.T("本机地址", "Laptop address"), L.T("分配给设备", "Given to device"), L.T("掩码", "Mask"),
            });
            dhcpFacts.Margin = Theme.Pad(0, 4, 0, 0);
            // Hidden until there are DHCP facts to show.
            dhcpFacts.Visible = false;
            dh.Controls.Add(dhcpFacts);
            var dhButtons = Theme.Bar(new Control[] { dhcpStart, dhcpStop, dhcpRestore });
            dhButtons.Margin = Theme.Pad(0, 6, 0, 0);
            dh.Controls.Add(dhButtons);
            dh.Controls.Add(networkState);
            dhcpPage.Controls.Add(dh);

            var lc = new Card { Padding = Theme.Pad(8), Spacing = Theme.S(4) };
            var lh = Theme.Bar(new Control[] {
                Theme.Caption(L.T("分配记录", "Leases"), Theme.Ui(10f, FontStyle.Bold), Theme.Text),
                Theme.Caption(L.T("结果同时显示在“探测 IP 地址”页", "Also shown on the Find IP address page"),
                    Theme.Ui(9f), Theme.Muted) });
            lh.Padding = Theme.Pad(12, 6, 4, 6);
            lc.Controls.Add(lh);
            leaseGrid.ReadOnly = true;
            leaseGrid.AllowUserToAddRows = leaseGrid.AllowUserToDeleteRows = false;
            leaseGrid.MultiSelect = false;
            leaseGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            leaseGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            Theme.StyleGrid(leaseGrid);
            Txt[] lheads = { L.T("时间", "Time"), L.T("设备 MAC", "Device MAC"), L.T("地址", "Address"), L.T("状态", "State") };
            // Fill weights split the width in the ratio 90:150:150:260 across time, MAC, address
            // and state.
            float[] lw = { 90, 150, 150, 260 };
            for (int i = 0; i < lheads.Length; i++) {
                int c = leaseGrid.Columns.Add("l" + i, lheads[i]);
                leaseGrid.Columns[c].FillWeight = lw[i];
            }
            leaseGrid.Columns[1].DefaultCellStyle.Font = Theme.Mono(9);
            leaseGrid.Columns[2].DefaultCellStyle.Font = Theme.Mono(9);
            // Custom painting applies only to the state column of data rows; header cells and the
            // other columns paint normally.
            leaseGrid.CellPainting += delegate (object s, DataGridViewCellPaintingEventArgs e) {
                if (e.RowIndex < 0 || e.ColumnIndex != 3) return;
                e.PaintBackground(e.CellBounds, true);
                string text = Convert.ToString(e.FormattedValue);
                // The row Tag set by AddLease chooses the pill colour; rows without a Tone tag use
                // Neutral.
                Tone tone = leaseGrid.Rows[e.RowIndex].Tag is Tone t ? t : Tone.Neutral;
                // The pill's x is the cell's left edge plus S(8) plus the text width plus S(20).
                // For 60 px of text at scale 1 that gives left + 88, at the cell's vertical
                // middle.
                int w = TextRenderer.MeasureText(e.Graphics, text, leaseGrid.Font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                    + Theme.S(20);
                using (var f = Theme.Ui(8.5f))
                    Theme.Pill(e.Graphics, text, f, tone, e.CellBounds.Left + Theme.S(8) + w,
                        e.CellBounds.Top + e.CellBounds.Height / 2);
                // Marking the cell handled stops the grid from drawing the plain text over the
                // pill.
                e.Handled = true;
            };
            leaseGrid.Height = Theme.S(220);
            lc.Controls.Add(leaseGrid);
            dhcpPage.Controls.Add(lc);
            // Uses the same restore routine as the restore button elsewhere on the form.
            dhcpRestore.Click += async delegate { await RestoreNetwork(); };

            // ── Network adapter controls ────────────────────────────────────
            configure.Click += async delegate { await AddSubnet(Selected(), null); };
            clearSubnet.Click += async delegate { await ClearSubnet(Selected()); };
            restore.Click += async delegate { await RestoreNetwork(); };
            dhcpStart.Click += async delegate { await StartDhcp(); };
            dhcpStop.Click += async delegate { await StopDedicatedDhcp(); };
        }
        /// <summary>
        /// Inserts the newest lease at the top with a local HH:mm:ss time and stores the tone in
        /// the row Tag for the state-cell painter. Rows past 200 are removed from the bottom,
        /// oldest first.
        /// </summary>
        void AddLease(string mac, string ip, string state, Tone tone) {
            leaseGrid.Rows.Insert(0, DateTime.Now.ToString("HH:mm:ss"), mac, ip, state);
            leaseGrid.Rows[0].Tag = tone;
            while (leaseGrid.Rows.Count > 200) leaseGrid.Rows.RemoveAt(leaseGrid.Rows.Count - 1);
        }
    }
}
