/*
 * Runs the form's direct-link DHCP server on one adapter, stops it, tears down the form's network
 * changes when closing, and checks for updates. Starting validates the engine and routes the
 * service's log and reply callbacks back through Ui. A worker thread then applies the server
 * address and firewall rule under networkLock and starts the service. Any failure disposes the
 * service and restores the adapter backup. The busy flag with ControlsState brackets each long
 * step. ReleaseInterfaces stops the timer, identification, forwarders, capture and DHCP,
 * optionally restores owned adapters, and then disposes and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only if the server started. It returns false at once, changing nothing,
        /// while another operation is busy or probing, when the service already runs, or when
        /// validation fails. The automatic flag logs failures instead of showing an error dialog.
        /// </summary>
        private async Task<bool> StartDedicatedDhcp(AdapterInfo a, DhcpEngine engine, bool automatic)
        {
            if (busy || probing || dhcpService.Running) return false;
            try { engine.Validate(); }
            catch (Exception ex) { if (automatic) Log(L.F("未开启 DHCP：{0}", "DHCP was not started: {0}", ex.Message)); else Error(ex); return false; }
            busy = true; ControlsState();
            Exception error = null;
            try
            {
                dhcpService.Log = s => Ui(() => Log(s));
                // Each reply updates the lease list and report by message type. OFFER and ACK add
                // a row for the offered address. DECLINE uses engine.ClientIp, not reply.Ip, and
                // marks every report entry holding that address as conflicted.
                dhcpService.Event = reply => Ui(() =>
                {
                    Log(L.Mix("{0}：{1}{2}", L.D(reply.Message), reply.Mac, reply.Ip.Length > 0 ? " → " + reply.Ip : ""));
                    if (reply.Type == (int)DhcpMessageType.OFFER) AddLease(reply.Mac, reply.Ip, L.T("已提供地址", "Address offered"), Tone.Neutral);
                    if (reply.Type == (int)DhcpMessageType.ACK) AddLease(reply.Mac, reply.Ip, L.T("已分配 · 待设备使用", "Assigned · waiting for the device to use it"), Tone.Warn);
                    if (reply.Type == (int)DhcpMessageType.DECLINE) AddLease(reply.Mac, engine.ClientIp, L.T("设备拒绝 · 地址冲突，勿用", "Declined · address conflict, do not use"), Tone.Bad);
                    // The report is created on the first OFFER or ACK, seeded with the local MACs.
                    if (reply.Type == (int)DhcpMessageType.OFFER) { if (report == null) report = new Report(LocalMacs()); report.Add(reply.Mac, reply.Ip, "未见标签", "本机 DHCP OFFER 已发送；等待客户端接受", "提议地址/待验证", engine.Mask, "DHCP客户端"); ShowReport(); }
                    if (reply.Type == (int)DhcpMessageType.ACK)
                    {
                        if (report == null) report = new Report(LocalMacs());
                        report.Add(reply.Mac, reply.Ip, "未见标签", "本机 DHCP ACK 已发送；访问前核实客户端", "ACK已发送/待验证", engine.Mask, "DHCP客户端");
                        ShowReport();
                    }
                    if (reply.Type == (int)DhcpMessageType.DECLINE) { if (report != null) foreach (var item in report.Entries.Values.Where(x => x.Ip == engine.ClientIp)) { item.Confidence = "地址冲突/勿用"; item.Evidence.Add(reply.Message); } ShowReport(); }
                    networkState.Text = L.F("DHCP {0} → {1}", "DHCP {0} → {1}", engine.ServerIp, reply.Type == (int)DhcpMessageType.ACK ? L.F("{0}（已分配）", "{0} (assigned)", reply.Ip) : L.T("等待设备请求地址", "waiting for the device to ask"));
                });
                await Task.Run(() =>
                {
                    // The adapter gets the server address and the UDP 67 rule first, both under
                    // the backup that the failure path below restores.
                    lock (networkLock) { network.Apply(a, engine.ServerIp, engine.Mask); network.AddFirewall(a); }
                    var configuration = engine.ToConfiguration();
                    // Before the first offer, an ARP probe checks that no other device holds the address.
                    configuration.Conflicts = mac => DhcpService.AddressConflict(configuration.ClientIp, configuration.ServerIp, mac);
                    dhcpService.Start(a, configuration);
                });
                // Recorded only after Start returns without throwing.
                lastEngine = engine;
                networkState.Text = L.F("DHCP 已开启：{0}，BMC 将分配 {1}", "DHCP is on: {0}; the BMC gets {1}", engine.ServerIp, engine.ClientIp);
                Log(L.F("{0}仅处理“{1}”收到的客户端请求，回复也限定该接口。本机 {2}，设备将分配 {3}；静态 IP 的 BMC 不会被自动改成 DHCP。", "{0}Only client requests arriving on \"{1}\" are handled, and replies go out on it alone. Laptop {2}, device gets {3}; a static-IP BMC is not switched to DHCP.", automatic ? L.F("已按你的确认开启直连 DHCP 服务（只服务 {0}）。", "The direct-link DHCP server started as you confirmed (serving only {0}). ", engine.AllowedMac) : L.T("直连 DHCP 服务已启动，", "The direct-link DHCP server is running. "), a.Name, engine.ServerIp, engine.ClientIp));
            }
            catch (Exception ex) { error = ex; }
            // Cleanup sits in its own try so the finally resets busy even if disposal or Error
            // throws.
            try
            {
                if (error != null)
                {
                    dhcpService.Dispose();
                    // Restore runs only when a backup exists. A restore failure is logged, leaves
                    // the backup in place, and does not replace the start error reported below.
                    try { if (network.HasBackup(a)) await Task.Run(() => network.Restore(a, false)); } catch (Exception restoreEx) { Log(L.F("恢复失败，备份保留：{0}", "Restoring failed; the backup is kept: {0}", restoreEx.Message)); }
                    if (automatic) Log(L.F("开启 DHCP 失败：{0}", "Starting DHCP failed: {0}", error.Message)); else Error(error);
                }
            }
            finally
            {
                busy = false; ControlsState();
            }
            return error == null;
        }

        /// <summary>
        /// Does nothing when no server runs. The adapter is read before disposal, and its Id is
        /// passed to RemoveFirewall.
        /// </summary>
        private async Task StopDedicatedDhcp()
        {
            if (!dhcpService.Running) return;
            busy = true; ControlsState();
            var a = dhcpService.Adapter;
            try
            {
                await Task.Run(() =>
                {
                    dhcpService.Dispose();
                    lock (networkLock) network.RemoveFirewall(a.Id);
                });
                // The laptop IP is left configured on purpose so the BMC stays reachable
                // by URL.
                networkState.Text = L.T("DHCP 已停止；本机 IP 保留供访问，点击“恢复网卡原设置”可恢复。", "DHCP stopped; the laptop IP stays for access. Click \"Restore adapter\" to undo it.");
                Log(networkState.Text);
            }
            catch (Exception ex) { Error(ex); }
            finally { busy = false; ControlsState(); }
        }

        /// <summary>
        /// With ask set and changed adapters found, the user picks restore or keep. A repeat call
        /// after shutdown has begun returns at once.
        /// </summary>
        private async Task ReleaseInterfaces(bool ask)
        {
            if (closingNetwork) return;
            var original = new List<AdapterInfo>();
            // Copies the owned adapter ids before teardown starts.
            var owned = new HashSet<string>(network.Owned, StringComparer.OrdinalIgnoreCase);
            var modified = new List<KeyValuePair<string, string>>();
            // If reading adapters fails, original stays empty, so each owned adapter later fails
            // lookup and keeps its backup.
            try { original = Backend.Adapters().ToList(); modified = ModifiedAdapters(original, owned); }
            catch (Exception ex) { Log(L.F("读取网卡修改状态失败：{0}", "Reading which adapters were changed failed: {0}", ex.Message)); }
            var restoreOriginal = true;
            if (ask && modified.Count > 0)
            {
                DialogResult answer;
                if (RestorePromptOverride != null) answer = RestorePromptOverride(modified);
                else using (var prompt = new RestoreDialog(modified)) answer = prompt.ShowDialog(this);
                // Any answer other than Yes or No returns before closingNetwork is set, so nothing
                // is torn down and the form stays open.
                if (answer != DialogResult.Yes && answer != DialogResult.No) return;
                restoreOriginal = answer == DialogResult.Yes;
            }
            // From here the finally always disposes and closes the form.
            closingNetwork = true;
            timer.Stop();
            identifyCancel.Cancel();
            CloseForwarders();
            var failures = new List<string>();
            // Capture is ended only if the backend owns it. Its error joins the failure list
            // instead of stopping shutdown.
            if (backend.OwnsCapture) try { await EndCapture(); } catch (Exception ex) { failures.Add(ex.Message); }
            busy = true; ControlsState();
            try
            {
                // Shut the dedicated DHCP down first and remove its firewall rule.
                if (dhcpService.Running)
                {
                    var a = dhcpService.Adapter;
                    try
                    {
                        await Task.Run(() =>
                        {
                            dhcpService.Dispose();
                            lock (networkLock) network.RemoveFirewall(a.Id);
                        });
                    }
                    catch (Exception ex) { failures.Add(ex.Message); }
                }
                // Waits for the cancelled identification work to finish, ignoring its exceptions,
                // before adapters are restored.
                try { await identifyChain; } catch { }
                if (restoreOriginal)
                {
                    foreach (var id in owned.ToArray())
                    {
                        var a = original.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                        try
                        {
                            // An unplugged adapter adds a failure message, and the loop goes on to
                            // the next id.
                            if (a == null) throw new InvalidOperationException(L.T("所选网卡已拔出，原配置备份保留。重新插入后可点击恢复。", "The adapter is unplugged; its backup is kept. Plug it back in and click restore."));
                            await Task.Run(() => { lock (networkLock) network.Restore(a, true); });
                        }
                        catch (Exception ex) { failures.Add(ex.Message); }
                    }
                }
                // All collected failures appear in one message box, together with the backup
                // directory.
                if (failures.Count > 0)
                    MessageBox.Show(this, L.F("退出时部分处理未成功，配置备份保留在：\r\n{0}\r\n{1}", "Some steps did not finish on exit; the backups are kept in:\r\n{0}\r\n{1}", network.BackupDirectory, string.Join("\r\n", failures)), L.T("退出提示", "Exit"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                // Runs even when a step above throws, so shutdown always ends in Close with
                // allowClose set.
                network.Dispose(); backend.Dispose(); allowClose = true; Close();
            }
        }

        /// <summary>
        /// Starts CheckForUpdates without returning its task to the caller.
        /// </summary>
        private async void CheckUpdates()
        {
            await CheckForUpdates();
        }

        private async Task CheckForUpdates()
        {
            // checkingUpdate together with the disabled button stops overlapping checks.
            if (checkingUpdate) return;
            checkingUpdate = true; updateButton.Enabled = false; var current = Feedback.AppVersion; status.Text = L.T("正在检查更新…", "Checking for updates…");
            string message; bool canOpen = false;
            try
            {
                UpdateInfo info;
                // When UpdateOverride is set, it replaces the network check.
                if (UpdateOverride != null) info = UpdateOverride();
                else info = await Task.Run(() => Updates.Check(current, 15000));
                // A non-empty Problem takes precedence over Newer, so an error is reported even if
                // a version is present.
                if (info.Problem.Length > 0) message = L.F("无法检查更新：{0}", "Could not check for updates: {0}", info.Problem);
                else if (!info.Newer) message = L.F("已是最新版本（{0}）。", "This is the latest version ({0}).", current);
                else
                {
                    // The download prompt is offered only when the check returned a page.
                    canOpen = info.Page.Length > 0;
                    message = L.F("发现新版本 {0}（当前 {1}）。{2}{3}", "Version {0} is available (this is {1}).{2}{3}", info.Latest, current, info.Notes.Length > 0 ? L.Mix("\r\n\r\n{0}", info.Notes) : L.Mix(""), canOpen ? L.T("\r\n\r\n是否在浏览器中打开下载页？", "\r\n\r\nOpen the download page in the browser?") : L.T("\r\n\r\n请到发布页下载。", "\r\n\r\nPlease download it from the release page."));
                }
                // The status bar shows only the text before the first carriage return, which is
                // the headline sentence.
                status.Text = message.Split('\r')[0];
                // Blank-line separators collapse to spaces so the log entry stays on one line.
                Log(message.Replace("\r\n\r\n", " "));
                UpdateShown = message;
                // UpdatePromptOverride, when set, replaces the message box. The box asks Yes/No
                // only when a page can be opened, and its icon is a warning only for a problem.
                bool open = UpdatePromptOverride != null ? UpdatePromptOverride(message, canOpen) : MessageBox.Show(this, message, Brand.AppName, canOpen ? MessageBoxButtons.YesNo : MessageBoxButtons.OK, info.Problem.Length > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information) == DialogResult.Yes;
                // The browser opens only on a Yes answer with a page present. A launch error goes
                // to Error.
                if (open && canOpen) try { Launch(info.Page, ""); Log(L.F("已在浏览器中打开 {0}", "Opened {0} in the browser", info.Page)); } catch (Exception ex) { Error(ex); }
            }
            finally { checkingUpdate = false; if (!IsDisposed) updateButton.Enabled = true; }
        }
    }
}
