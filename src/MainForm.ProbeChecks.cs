/*
 * Self-checks for the main window's probe flow, plus a few UI event handlers. Each check method
 * gets a `check` callback that takes a pass/fail flag and an English description. It sets real
 * fields (report, homeRun, directPlan, previewRunning and the override delegates), pumps the
 * message loop with Application.DoEvents so forms can show and lay out, and then asserts on what
 * the controls display. PlugPromptChecks and AskChecks restore the state they change in a finally
 * block, while HomeChecks resets it with plain statements at its end. The handlers open dialogs,
 * keep the grid selection in step with right-clicks and its context menu, and forward to adapter
 * refresh and elevation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit
{
    public partial class MainForm : Form
    {
        // 自检：插线提示、网线状态和管理员提示框。
        private void PlugPromptChecks(Action<bool, string> check)
        {
            // Compares by ARGB value because Color equality also compares the named-color state,
            // so a named color and an identical unnamed one would count as different.
            Func<Color, Color, bool> sameColor = (x, y) => x.ToArgb() == y.ToArgb();
            var adapter = (AdapterInfo)adapters.SelectedItem;
            // The adapter state, report, plan and run are saved here so the finally block can put
            // back whatever the checks below replace.
            string oldState = adapter.State;
            Report oldReport = report;
            DirectLinkPlan oldPlan = directPlan;
            HomeRun oldRun = homeRun;
            // True when the centre point of form f lies inside rectangle r; used to confirm a
            // prompt sits over the main window's Bounds.
            Func<Form, Rectangle, bool> centredOver = (f, r) => r.Contains(new Point(f.Left + f.Width / 2, f.Top + f.Height / 2));
            // Assumes each dialog has exactly one StackPanel child, whose first control is the
            // heading; Single throws if there are none or several.
            Func<Form, Control> titleOf = f => f.Controls.OfType<StackPanel>().Single().Controls[0];
            // Reports whether the heading fits on one line. It asks the heading for its preferred
            // height at the usable width (client width minus Theme.S(48)) and compares that with
            // the measured height of two lines of one character. For example, if one line measures
            // 20 and two measure 40, a preferred height of 20 passes and 40 fails.
            Func<Form, bool> oneLine = f =>
            {
                Control title = titleOf(f);
                int width = f.ClientSize.Width - Theme.S(48);
                Size size = title.GetPreferredSize(new Size(width, 0));
                return size.Height < TextRenderer.MeasureText("中\r\n中", title.Font, new Size(width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding).Height;
            };
            try
            {
                check(!scopeNote.Font.Bold && scopeNote.Font.Size == Theme.Ui(10f).Size && sameColor(scopeNote.ForeColor, Theme.AccentText), "GUI scope note in the start row is 10 pt regular text in the accent color: easier to see than grey, not bold or gold");

                // LinkOverride forces the cable state. WatchLink is awaited synchronously each
                // time so that adapter.State and the link chip can be read straight after it,
                // first as connected and then as not connected.
                LinkOverride = () => true;
                WatchLink().GetAwaiter().GetResult();
                bool linked = adapter.State == "已连接" && linkChip.Text == "已连接";
                LinkOverride = () => false;
                WatchLink().GetAwaiter().GetResult();
                check(linked && adapter.State == "未连接" && linkChip.Text == "未连接", "GUI link chip follows the selected adapter's cable");

                // The argument true asks for the replug variant. DoEvents lets the non-modal
                // prompt show before its Visible, Owner and position are read, and Enabled
                // confirms the main window stays usable.
                ShowPlugPrompt(true);
                Application.DoEvents();
                PlugDialog replug = plugPrompt;
                check(replug != null && replug.Visible && replug.Owner == this && !replug.Modal && replug.Replug && titleOf(replug).Text == "现在拔下网线，再重新插入" && Enabled && centredOver(replug, Bounds), "GUI plug-in prompt asks to unplug and replug when the cable is already in; it sits over the main window and leaves it usable");

                // A second prompt must replace the first: the earlier dialog is disposed and
                // plugPrompt points at the new one, whose OK button serves as both Accept and
                // Cancel.
                ShowPlugPrompt(false);
                Application.DoEvents();
                PlugDialog plugIn = plugPrompt;
                bool replaced = replug.IsDisposed && plugIn != replug && !plugIn.Replug && titleOf(plugIn).Text == "现在插入网线到 BMC 管理口" && plugIn.AcceptButton == plugIn.OkButton && plugIn.CancelButton == plugIn.OkButton;
                // Clicking OK must close and dispose the prompt and also clear the plugPrompt
                // field.
                plugIn.OkButton.PerformClick();
                Application.DoEvents();
                check(replaced && plugIn.IsDisposed && plugPrompt == null, "GUI plug-in prompt asks to plug in when the cable is out, replaces an earlier one and closes with its button");

                ShowPlugPrompt(false);
                Application.DoEvents();
                PlugDialog beforeQuestion = plugPrompt;
                // The override returns whether the prompt was already disposed when the question
                // was asked, so the result of Ask itself records that the prompt closed before the
                // question opened.
                AskOverride = (kind, text) => beforeQuestion.IsDisposed;
                bool closedForQuestion = Ask(AskKind.Dhcp, AskPreviewText("dhcp"));
                AskOverride = null;
                ShowPlugPrompt(true);
                Application.DoEvents();
                PlugDialog beforeEnd = plugPrompt;
                // Ending the direct link must also close an open replug prompt.
                EndDirectLink();
                Application.DoEvents();
                check(closedForQuestion && plugPrompt == null && beforeEnd.IsDisposed, "GUI plug-in prompt closes before a question opens and when the run ends");

                // 网线已插着：先监听 10 秒，仍没有地址再提示重插。
                report = new Report(new HashSet<string> { "02:00:00:00:00:01" });
                // Scenario: the cable is in, only a MAC has been seen and ReplugDue is set. A tick
                // at 0.5 s must show only the waiting text on the run line, with no prompt yet.
                report.Add("02:00:00:00:00:02", "仅 MAC", "未见标签", "以太网报文", "仅发现链路设备", "", null);
                homeRun = new HomeRun { AdapterId = adapter.Id, Duration = 60, Wired = true };
                directPlan = new DirectLinkPlan { ReplugDue = true };
                previewRunning = true;
                DirectLinkTick(0.5, true);
                UpdateHome();
                Application.DoEvents();
                bool waiting = plugPrompt == null && runLine.Visible && runState.Text == "网线已插着：先监听 10 秒，没找到再提示重插";
                // A tick at 10.5 s passes the 10 s listening window. The replug prompt must now
                // appear, ReplugDue is cleared so it is not asked again, and the log records the
                // wait.
                DirectLinkTick(10.5, true);
                UpdateHome();
                Application.DoEvents();
                PlugDialog afterWait = plugPrompt;
                check(waiting && afterWait != null && afterWait.Visible && afterWait.Replug && !directPlan.ReplugDue && runState.Text.StartsWith("正在探测") && log.Text.Contains("监听 10 秒仍没有设备 IPv4"), "GUI with the cable already in waits 10 s, saying so on the run line, before asking to unplug and replug");
                // The second control in the dialog's stack panel is the body text under the
                // heading.
                check(afterWait.Controls.OfType<StackPanel>().Single().Controls[1].Text.StartsWith("网线已插着，监听 10 秒没有找到设备地址"), "GUI replug prompt says that 10 s of listening found nothing");

                // Fresh dialog instances are shown side by side and disposed by the using blocks.
                // The active prompt is not involved here.
                using (var replugDialog = new PlugDialog(true))
                using (var plugDialog = new PlugDialog(false))
                using (var adminDialog = new AdminDialog("开始探测 IP"))
                {
                    Form[] dialogs = { replugDialog, plugDialog, adminDialog };
                    foreach (Form dialog in dialogs)
                    {
                        dialog.Show();
                    }
                    Application.DoEvents();
                    // Every dialog must fit within Theme.S(468) by Theme.S(190) with a one-line
                    // heading. The admin dialog's area must also stay under three quarters of
                    // Theme.S(540)×Theme.S(220). The multiplication runs before the integer
                    // division, so with values of 540 and 220 the limit is 118800*3/4 = 89100.
                    bool small = dialogs.All(f => f.ClientSize.Width <= Theme.S(468) && f.ClientSize.Height <= Theme.S(190) && oneLine(f))
                        && adminDialog.ClientSize.Width * adminDialog.ClientSize.Height < Theme.S(540) * Theme.S(220) * 3 / 4
                        && titleOf(adminDialog).Text == "“开始探测 IP”需要管理员权限"
                        && adminDialog.AcceptButton == adminDialog.RestartButton
                        && adminDialog.CancelButton == adminDialog.CancelChoice
                        && adminDialog.RestartButton.DialogResult == DialogResult.OK;
                    check(small, "GUI plug-in prompt and admin restart prompt are small, sized to their text, with the heading on one line");
                }
            }
            finally
            {
                // Cleanup runs even if a check throws. It clears the overrides, closes any prompt,
                // restores the saved objects, and refreshes the adapter texts and the home page.
                LinkOverride = null;
                AskOverride = null;
                ClosePlugPrompt();
                report = oldReport;
                directPlan = oldPlan;
                homeRun = oldRun;
                previewRunning = false;
                adapter.State = oldState;
                AdapterTexts(adapter);
                UpdateHome();
            }
        }

        // 自检：探测页的结果、运行信息和列表选择。
        private void HomeChecks(Action<bool, string> check)
        {
            // MAC 02:00:00:00:00:01 stands for the laptop itself, so any finding with it is local
            // and must never become the result.
            var local = new HashSet<string> { "02:00:00:00:00:01" };
            var sample = new Report(local);
            sample.Add("02:00:00:00:00:01", "192.168.0.50", "未见标签", "ARP 源地址", "源地址已观测", "", null);
            sample.Add("02:00:00:00:00:10", "仅 MAC", "未见标签", "STP 生成树报文", "仅发现链路设备", "", "疑似交换机");
            sample.Add("02:00:00:00:00:02", "fe80::2", "未见标签", "IPv6 源地址", "源地址已观测", "", null);
            // Add returns the Finding it stored. These references are later compared by identity
            // with the picked result and with grid row Tags.
            Finding offered = sample.Add("02:00:00:00:00:03", "192.168.70.100", "未见标签", "本机 DHCP ACK 已发送；访问前核实客户端", "ACK已发送/待验证", "255.255.255.0", "DHCP客户端");
            // The same MAC gets a used IPv4 address after its IPv6 one. Pick must prefer this
            // observed address over the DHCP offer to another MAC.
            Finding used = sample.Add("02:00:00:00:00:02", "192.168.0.120", "未见标签", "ARP 源地址", "源地址已观测", "", null);
            HomeResult picked = HomeResult.Pick(sample, true);
            check(picked.Best == used && !picked.Pending && !picked.Others.Contains(used) && picked.Others.All(f => !f.Local) && picked.Others.Contains(offered), "GUI home result prefers an address the device used over a local DHCP offer and never shows the laptop");

            var offerOnly = new Report(local);
            offerOnly.Add("02:00:00:00:00:03", "192.168.70.100", "未见标签", "本机 DHCP ACK 已发送；访问前核实客户端", "ACK已发送/待验证", "255.255.255.0", "DHCP客户端");
            check(HomeResult.Pick(offerOnly, true).Pending, "GUI home marks an address only offered by the local DHCP server as pending");

            var ipv6Only = new Report(local);
            ipv6Only.Add("02:00:00:00:00:02", "fe80::2", "未见标签", "IPv6 源地址", "源地址已观测", "", null);
            // While running (true), an IPv6-only report yields no Best. Once finished (false), it
            // falls back and flags Ipv6Only.
            check(HomeResult.Pick(ipv6Only, true).Best == null && HomeResult.Pick(ipv6Only, false).Ipv6Only, "GUI home waits for IPv4 while running and falls back to IPv6 link-local afterwards");

            check(HomeResult.Brand("Redfish：Dell Integrated Dell Remote Access Controller（Redfish 1.17.0）", "02:00:00:00:00:02") == "Dell" && HomeResult.Brand("Redfish：Hpe iLO（Redfish 1.6.0）", "02:00:00:00:00:02") == "HPE" && HomeResult.Brand("", "02:00:00:00:00:02") == "", "GUI home maps the device brand to the reference table");

            // The current report is kept so the end of this method can restore it.
            Report saved = report;
            SelectFeaturePage(0);
            report = new Report(local);
            report.Add("02:00:00:00:00:02", "仅 MAC", "未见标签", "以太网报文", "仅发现链路设备", "", null);
            homeRun = new HomeRun { Wired = true, Duration = 180, AdapterId = ((AdapterInfo)adapters.SelectedItem).Id };
            previewRunning = true;
            // A run 30 s into its 180 s duration. The run line's height is recorded now so the
            // finished layout can be compared against it.
            previewElapsed = 30d;
            ShowReport();
            Application.DoEvents();
            int runningHeight = runLine.Height;
            previewRunning = false;
            // The run is finished with only a MAC seen, so the page must explain the miss and
            // offer both follow-up buttons. The tooltip splitting into 4 parts means it holds
            // three newline-separated breaks.
            homeRun.Finished = true;
            homeRun.Elapsed = TimeSpan.FromSeconds(180d);
            ShowReport();
            Application.DoEvents();
            string causes = tips.GetToolTip(runState);
            check(runLine.Visible && !runBar.Visible && !runTime.Visible && runState.Text == "没有找到设备地址：发现了设备，但没有得到 IP" && missDefaults.Visible && missLookup.Visible && causes.Contains("BMC 专用管理口") && causes.Split('\n').Length == 4, "GUI probe page says in one line why a run found nothing, offers the default-address probe it did not run and keeps the usual causes in its hover tip");

            // True when control c lies fully inside the run line's client area vertically and does
            // not pass its right edge.
            Func<Control, bool> inside = c => c.Top >= 0 && c.Bottom <= runLine.ClientSize.Height && c.Right <= runLine.ClientSize.Width;
            var panel = (StackPanel)runLine.Parent;
            // The finished run line must be taller than while running and at least as tall as its
            // buttons. The panel must also end above the grid's parent so nothing overlaps.
            bool fits = runLine.Height > runningHeight && runLine.Height >= missDefaults.Height
                && inside(runState) && inside(missDefaults) && inside(missLookup)
                && runLine.Bottom <= panel.ClientSize.Height - panel.Padding.Bottom
                && panel.Bottom <= grid.Parent.Top;
            check(fits, "GUI run line grows for its buttons when a run ends without an address, so neither the reason nor the buttons are cut");

            // With DefaultsStarted set and 33 probes counted, the text reports that count and the
            // default-probe button is hidden, while lookup stays offered.
            homeRun.DefaultsStarted = true;
            probeTotal = 33;
            UpdateHome();
            check(runState.Text.Contains("33 组默认地址") && !missDefaults.Visible && missLookup.Visible, "GUI probe page does not offer the default probe again after it ran");

            // An empty report means nothing answered at all, which produces a different reason
            // line.
            report = new Report(local);
            ShowReport();
            check(runState.Text == "没有找到设备地址：设备没有回应" && !missDefaults.Visible && missLookup.Visible, "GUI probe page says plainly when nothing answered on the cable");

            // Here an IPv4 address belongs to a different MAC, next to a switch's STP frames. It
            // must not count as found, yet all 3 rows still appear in the grid.
            report = new Report(local);
            report.Add("02:00:00:00:00:02", "仅 MAC", "未见标签", "以太网报文", "仅发现链路设备", "", null);
            report.Add("02:00:00:00:00:10", "10.20.30.41", "未见标签", "ARP 源地址", "源地址已观测", "", null);
            report.Add("02:00:00:00:00:11", "仅 MAC", "未见标签", "STP 生成树报文", "仅发现链路设备", "", "疑似交换机");
            ShowReport();
            check(runLine.Visible && !addressFound && runState.Text.Contains("交换机") && !missDefaults.Visible && !missLookup.Visible && grid.Rows.Count == 3, "GUI probe page does not present an address seen behind a switch as the BMC");

            // 路由器转发的外网地址不能当作设备地址。
            report = new Report(local);
            // One router MAC answers ARP with its own address and also forwards unicast traffic
            // from two outside addresses. The grid must hold only 2 rows, both with the router
            // role, and must not list the first forwarded address.
            report.Add("68:A0:3E:5B:9B:0E", "192.168.3.1", "未见标签", "ARP 源地址；查询目标 192.168.3.100", "源地址已观测", "", null);
            foreach (string remote in new[] { "203.0.113.29", "203.0.113.211" })
            {
                report.AddUnicastSource("68:A0:3E:5B:9B:0E", remote, "未见标签", "IPv4 源地址");
            }
            // DefaultsStarted is reset from the earlier step so this reason line is not shaped by
            // a probe that did not run here.
            homeRun.DefaultsStarted = false;
            ShowReport();
            List<Finding> rows = grid.Rows.Cast<DataGridViewRow>().Select(r => (Finding)r.Tag).ToList();
            check(!addressFound && runState.Text.Contains("路由器") && !missDefaults.Visible && rows.Count == 2
                && rows.All(f => f.Role == "疑似路由器") && !rows.Any(f => f.Ip == "203.0.113.29")
                && (string)grid.Rows.Cast<DataGridViewRow>().First(r => ((Finding)r.Tag).Ip == "仅 MAC").Cells[5].Value == "转发其他网段的 IP 报文；对端是路由器或网关",
                "GUI probe page names a router and lists none of the internet addresses it forwards as a device address");

            report = new Report(local);
            report.Add("02:00:00:00:00:02", "仅 MAC", "未见标签", "以太网报文", "仅发现链路设备", "", null);
            report.Add("02:00:00:00:00:02", "fe80::2", "未见标签", "IPv6 源地址", "源地址已观测", "", null);
            autoRow = "";
            ShowReport();
            // The first ShowReport must select the top row.
            bool firstSelected = grid.Rows[0].Tag == Selected();
            // Once an IPv4 address appears for that MAC, it must move to the top and be selected.
            // The IPv6 row for the same MAC is then hidden, leaving 2 rows.
            Finding bmc = report.Add("02:00:00:00:00:02", "192.168.0.120", "未见标签", "ARP 源地址", "源地址已观测", "", null);
            ShowReport();
            bool foundOnTop = Selected() == bmc && grid.Rows[0].Tag == bmc;
            bool ipv6Hidden = grid.Rows.Count == 2 && !grid.Rows.Cast<DataGridViewRow>().Any(r => ((Finding)r.Tag).Ip == "fe80::2");
            // Row 1 is picked by hand. The next ShowReport must keep that choice rather than jump
            // back to the found address.
            grid.ClearSelection();
            grid.Rows[1].Selected = true;
            Finding chosen = Selected();
            ShowReport();
            check(firstSelected && foundOnTop && ipv6Hidden && addressFound && !runLine.Visible && Selected() == chosen && chosen != bmc, "GUI list selects the address found at its top and keeps a row the engineer picked");

            // The address is not in the selected adapter's subnet, so identification is parked.
            // Its PortKey goes into identifyWaiting, the row and log explain this, and
            // IdentifyIdle stays completed because nothing was started.
            QueueIdentify((AdapterInfo)adapters.SelectedItem, bmc.Mac, bmc.Ip);
            DataGridViewCell stateCell = grid.Rows.Cast<DataGridViewRow>().First(r => r.Tag == bmc).Cells[4];
            check((string)stateCell.Value == "配同网段 IP 后自动识别" && stateCell.ToolTipText.Contains("添加后自动识别") && log.Text.Contains("192.168.0.120 不在所选网卡的网段内，暂不识别") && identifyWaiting.Contains(PortKey(bmc)) && IdentifyIdle.IsCompleted, "GUI row of an address it cannot read yet says it is identified once a same-subnet IP is added");

            // Resets the waiting set, run, report and probe count so the page returns to its start
            // state.
            identifyWaiting.Clear();
            homeRun = null;
            report = saved;
            probeTotal = 0;
            ShowReport();
            check(!runLine.Visible && !addressFound && scopeNote.Visible, "GUI probe page returns to the start state without a run");
        }

        // 自检：探测默认地址和开启本机 DHCP 之前的询问。
        private void AskChecks(Action<bool, string> check, Func<Control, IEnumerable<Control>> all, Func<Func<Task>, Task> fromLoop)
        {
            // The all parameter lists a form's controls (used for the amber panel check), and
            // fromLoop runs async work on the UI loop.
            var adapter = (AdapterInfo)adapters.SelectedItem;
            var local = new HashSet<string> { "02:00:00:00:00:01" };
            Report saved = report;
            var asked = new List<string>();
            bool answer = false;
            DhcpEngine started = null;
            int probes = 0;
            List<ProbeTarget> targets = DefaultProfiles.Targets(DefaultProfiles.All);
            // Pumps the message loop every 5 ms until the task ends, then calls GetResult so any
            // exception from the work surfaces here.
            Action<Func<Task>> run = work =>
            {
                Task task = fromLoop(work);
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
                task.GetAwaiter().GetResult();
            };
            var lines = new List<string>();
            // Records each question as "kind|text" along with the run-line text shown at that
            // moment, and answers with the current value of answer.
            AskOverride = (kind, text) =>
            {
                asked.Add(kind + "|" + text);
                lines.Add(runLine.Visible ? runState.Text : "");
                return answer;
            };
            // Captures the DHCP engine instead of starting it, so the check can inspect its MAC
            // and addresses.
            DhcpStartOverride = engine => started = engine;
            // Counted with Interlocked so the total holds even if probes run on other threads.
            // Only the first default target answers, with MAC 02:00:00:00:00:02.
            DefaultProbeOverride = (probed, target, token) =>
            {
                Interlocked.Increment(ref probes);
                return target.Ip == targets[0].Ip ? "02:00:00:00:00:02" : "";
            };
            IdentifyOverride = (probed, ip, token) => new List<string>();
            try
            {
                SelectFeaturePage(0);
                report = new Report(local);
                report.Add("02:00:00:00:00:02", "仅 MAC", "未见标签", "以太网报文", "仅发现链路设备", "", null);
                homeRun = new HomeRun { AdapterId = adapter.Id, Duration = 180, Wired = true };
                directPlan = new DirectLinkPlan();
                // The first answer is false, so declining defaults must probe nothing, leave
                // DefaultsStarted false and log that the adapter was not changed.
                directPlan.DefaultsOffered = true;
                run(() => OfferDefaults(adapter));
                check(asked.Count == 1 && asked[0].StartsWith("Defaults|") && asked[0].Contains("冲突") && asked[0].Contains(targets.Count + " 个候选地址") && probes == 0 && !probing && !directPlan.DefaultsStarted && log.Text.Contains("未探测默认地址，网卡未修改"), "GUI asks before probing the default addresses, warns about LAN conflicts, and changes nothing when declined");

                previewRunning = true;
                UpdateHome();
                check(runLine.Visible && runState.Text.StartsWith("正在探测") && !missDefaults.Visible, "GUI keeps listening after a declined default probe, on its one progress line");

                // A DHCP client request from the device triggers the DHCP question. lines[1] holds
                // the run-line text shown while that question was open.
                report.Add("02:00:00:00:00:02", "待分配", "未见标签", "DHCP 客户端请求", "未取得 IPv4", "", "DHCP客户端");
                directPlan.DhcpOffered = true;
                run(() => OfferDhcp(adapter));
                check(asked.Count == 2 && asked[1].StartsWith("Dhcp|") && asked[1].Contains("02:00:00:00:00:02") && asked[1].Contains("恢复网卡原设置") && started == null && directPlan.DhcpDeclined && lines[1] == "等待你回答询问" && runState.Text.StartsWith("正在探测") && log.Text.Contains("未开启本机 DHCP，网卡未修改"), "GUI asks before starting DHCP for a requesting device, says so on the progress line, and leaves the adapter alone when declined");

                // The engineer now agrees, on a fresh plan. The started engine must serve only the
                // requesting MAC at the server and client IPs named in the question.
                answer = true;
                directPlan = new DirectLinkPlan { DhcpOffered = true };
                run(() => OfferDhcp(adapter));
                check(asked.Count == 3 && started != null && started.AllowedMac == "02:00:00:00:00:02" && asked[2].Contains(started.ServerIp) && asked[2].Contains(started.ClientIp) && directPlan.DhcpStarted, "GUI starts the DHCP server for the requesting device only, at the addresses the question named, when the engineer agrees");

                // Agreeing to defaults on a fresh report must probe every target once. The loop
                // then waits for IdentifyIdle, since the answer queues identification, before the
                // run is finished and the answering address is checked at the top of the list.
                report = new Report(local);
                report.Add("02:00:00:00:00:02", "仅 MAC", "未见标签", "以太网报文", "仅发现链路设备", "", null);
                directPlan = new DirectLinkPlan { DefaultsOffered = true };
                run(() => OfferDefaults(adapter));
                while (!IdentifyIdle.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
                previewRunning = false;
                directPlan = null;
                homeRun.Finished = true;
                ShowReport();
                check(asked.Count == 4 && probes == targets.Count && homeRun.DefaultsStarted && addressFound && Selected().Ip == targets[0].Ip && ((Finding)grid.Rows[0].Tag).Ip == targets[0].Ip, "GUI probes the default addresses once the engineer agrees and selects the answer at the top of the list");

                // The preview dialogs have no DHCP AcceptButton, so Enter does not agree. Esc maps
                // to the cancel choice, and the defaults question carries the warning card.
                using (ConsentDialog dhcp = AskPreview("dhcp"))
                using (ConsentDialog defaults = AskPreview("defaults"))
                using (ConsentDialog after = AskPreview("after"))
                {
                    dhcp.Show();
                    defaults.Show();
                    after.Show();
                    Application.DoEvents();
                    check(dhcp.CancelButton == dhcp.CancelChoice && dhcp.AcceptButton == null && dhcp.OkButton.Text == "开启并分配" && defaults.OkButton.Text == "探测默认地址" && defaults.CancelChoice.Text == "继续监听" && after.CancelChoice.Text == "取消" && all(defaults).OfType<Card>().Any(c => c.Fill.ToArgb() == Theme.WarnPanel.ToArgb()), "GUI questions name both choices, show the LAN warning in an amber panel and cancel with Esc");
                }
            }
            finally
            {
                // Clears every override and run field, even on failure, and redraws with the saved
                // report.
                AskOverride = null;
                DhcpStartOverride = null;
                DefaultProbeOverride = null;
                IdentifyOverride = null;
                previewRunning = false;
                directPlan = null;
                homeRun = null;
                report = saved;
                probing = false;
                probeTotal = 0;
                ShowReport();
            }
        }

        /// <summary>
        /// The guide is shown modally over this window and disposed once it closes.
        /// </summary>
        private void QuickGuideClick(object s, EventArgs e)
        {
            using (var guide = new QuickGuideDialog())
            {
                guide.ShowDialog(this);
            }
        }

        private void FeedbackClick(object s, EventArgs e)
        {
            using (var feedback = new FeedbackDialog())
            {
                feedback.ShowDialog(this);
            }
        }

        /// <summary>
        /// Disposes the shared tooltip component when the handler's event fires.
        /// </summary>
        private void DisposeTips(object s, EventArgs e)
        {
            tips.Dispose();
        }

        // 右键菜单只在选中了一行时打开。
        private void GridMenuOpening(object s, CancelEventArgs e)
        {
            // Selection state is synced before the menu decides whether to open; with no selected
            // row the opening is cancelled.
            SelectionChanged();
            e.Cancel = Selected() == null;
        }

        // 右键点击先选中所点的行。
        private void GridCellMouseDown(object s, DataGridViewCellMouseEventArgs e)
        {
            // Only right-clicks change the selection. Clicking a header (row −1) clears it, and a
            // row-header click (column −1) is clamped to column 0 for CurrentCell.
            if (e.Button != MouseButtons.Right) return;
            grid.ClearSelection();
            if (e.RowIndex >= 0)
            {
                grid.Rows[e.RowIndex].Selected = true;
                grid.CurrentCell = grid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
            }
            SelectionChanged();
        }

        private void LogFromWorker(string message)
        {
            // Worker messages reach Log by way of Ui rather than calling it directly.
            Ui(() => Log(message));
        }

        private void RefreshClick(object s, EventArgs e)
        {
            RefreshAdapters();
        }

        private void AdapterSelected(object s, EventArgs e)
        {
            AdapterChanged();
        }

        private void AdminClick(object s, EventArgs e)
        {
            Elevate(false);
        }
    }
}
