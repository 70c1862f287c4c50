/*
 * Connects the form's events to the capture, export and probing routines of MainForm, and adds the
 * startup, shutdown and IPv6-assist logic. The async void handlers await the shared routines.
 * WindowClosing always cancels the first close request and hands it either to a running
 * default-address probe or to ReleaseInterfaces. WindowShown refreshes the adapters, runs start-up
 * recovery, and then either points to an adapter with a backup or resumes a probe on the adapter
 * named in ResumeAdapter. ProbeIpv6 pings the IPv6 all-nodes group on the selected interface,
 * guarded by probeInFlight and paced by nextIpv6Probe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit {
    public partial class MainForm : Form {
        async void StopClick(object s, EventArgs e) {
            await EndCapture();
        }

        void ExportClick(object s, EventArgs e) { ExportCsv(); }
        void FolderClick(object s, EventArgs e) { OpenRecords(); }

        void GridSelectionChanged(object s, EventArgs e) { SelectionChanged(); }


        void CopyClick(object s, EventArgs e) { CopyAddress(Selected()); }
        async void BrowserClick(object s, EventArgs e) { await OpenWeb(Selected(), false); }

        void BrandDefaultsClick(object s, EventArgs e) { ShowDefaultsFor(Selected()); }

        async void TimerTick(object s, EventArgs e) { await CaptureTick(); }

        static readonly Txt IdentifyWaits = L.T("配同网段 IP 后自动识别", "Identified after a same-subnet IP is added");
        static readonly Txt DefaultsDeclined = L.T("未探测默认地址，网卡未修改。", "Default addresses were not probed; the adapter is unchanged.");
        static readonly Txt ProbeWaiting = L.T("等待探测", "Queued");
        static readonly Txt ReferenceOnly = L.T("仅参考", "Reference only");

        /// <summary>
        /// Holds a filter key with a localized label; ToString returns the label, so list controls
        /// show the text while Key stays available.
        /// </summary>
        sealed class FilterItem {
            readonly Txt label;
            public readonly string Key;
            public FilterItem(string key, Txt label) { Key = key; this.label = label; }
            public override string ToString() { return label; }
        }


        /// <summary>
        /// The close is cancelled unless allowClose is already set. A running default probe is
        /// cancelled, and closeAfterProbe and closeAsks record that the window should close
        /// afterwards and whether the user asked for it. While busy, the request is ignored.
        /// </summary>
        async void WindowClosing(object s, FormClosingEventArgs e) {
            if (allowClose) return;
            e.Cancel = true;
            bool closeIsUser = e.CloseReason == CloseReason.UserClosing;
            if (defaultProbeCancel != null) { closeAfterProbe = true; closeAsks = closeIsUser; defaultProbeCancel.Cancel(); return; }
            if (busy) return;
            await ReleaseInterfaces(closeIsUser);
        }




        async void WindowShown(object s, EventArgs e) {
            if (preview) return;
            RefreshAdapters();
            linkWatch.Start();
            await RecoverAtStart();
            AdapterInfo changed = adapters.Items.Cast<AdapterInfo>().FirstOrDefault(HasBackup);
            // The backup hint is shown only when no resume is pending, because a resume selects
            // its own adapter below.
            if (changed != null && ResumeAdapter.Length == 0) { adapters.SelectedItem = changed; Log(L.F("“{0}”仍是本软件修改后的设置，可点击底部“恢复网卡原设置”一键恢复。", "\"{0}\" still has the settings this program changed; click \"Restore adapter\" at the bottom to undo them.", changed.Name)); }
            if (ResumeAdapter.Length > 0) {
                var chosen = adapters.Items.Cast<AdapterInfo>().FirstOrDefault(x => x.Id == ResumeAdapter);
                if (chosen == null) Log(L.T("原网卡不可用，请选择网卡后再点“开始探测 IP”。", "The original adapter is not available. Choose an adapter, then click Start IP probe."));
                else {

                    adapters.SelectedItem = chosen;
                    // Clamps the resumed duration to 10–600, so 5 becomes 10 and 900 becomes 600.
                    seconds.Value = Math.Max(10, Math.Min(600, ResumeSeconds));
                    // Cleared before StartProbe so the resume request is used once.
                    ResumeAdapter = "";
                    SelectFeaturePage(0);
                    await StartProbe(false);
                }
            }
        }

        bool HasBackup(AdapterInfo x) { return network.HasBackup(x); }

        bool IsResumeAdapter(AdapterInfo x) { return x.Id == ResumeAdapter; }
        void LogFromAnyThread(string text) { Ui(() => Log(text)); }
        static string AsText(Txt x) { return x; }

        async Task ProbeIpv6(bool quiet = false) {
            // Runs only while the backend owns the capture.
            if (!backend.OwnsCapture) return;
            var adapter = adapters.SelectedItem as AdapterInfo;
            if (adapter == null || probeInFlight || closingNetwork) return;

            if (adapter.IfIndex <= 0) { if (!quiet) Log(L.T("此网卡没有可用的 IPv6 接口索引，无法辅助探测。", "This adapter has no IPv6 interface index, so the IPv6 assist cannot run.")); return; }

            probeInFlight = true;
            // Set again in finally, so the 15-second gap counts from the end of the run as well.
            nextIpv6Probe = captureClock.Elapsed.TotalSeconds + 15;
            if (!quiet) Log(L.T("后台也在用 IPv6 寻找设备，不改网卡；只在没有找到 IPv4 时用它发现设备和打开网页。", "IPv6 is also used in the background to find the device, without changing the adapter; it is used only when no IPv4 is found, to find the device and open its web page."));

            string output;
            try { var index = adapter.IfIndex; output = await Task.Run(() => {
                // A 32-bit process on 64-bit Windows is redirected from System32, so Sysnative is
                // used to reach the native ping.
                string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32", "PING.EXE");
                // Sends two echo requests with a 1000 ms timeout each to ff02::1 scoped to the
                // interface index. Both streams are read asynchronously before waiting, so a full
                // pipe cannot stall the process, and ping is killed after 8 seconds.
                using (Process p = new Process()) { p.StartInfo = new ProcessStartInfo(exe, "-6 -n 2 -w 1000 ff02::1%" + index){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.Default,StandardErrorEncoding=Encoding.Default}; p.Start(); var so = p.StandardOutput.ReadToEndAsync(); var se = p.StandardError.ReadToEndAsync(); if (!p.WaitForExit(8000)) { p.Kill(); return L.T("辅助探测超时。", "The IPv6 assist timed out."); } Task.WaitAll(so, se); return so.Result + se.Result; }
            }); if (!quiet && output.Contains(L.T("辅助探测超时。", "The IPv6 assist timed out."))) Log(output); } catch (Exception ex) { if (!quiet) Log(L.F("辅助探测失败：{0}", "The IPv6 assist failed: {0}", ex.Message)); } finally { probeInFlight = false; nextIpv6Probe = captureClock.Elapsed.TotalSeconds + 15; if (!IsDisposed) ControlsState(); }
        }
    }
}
