/*
 * Runs the default-address probe over a list of targets and converts capture files, plus small
 * helper classes whose methods return fixed results and record how the form calls them.
 * DefaultProfileProbe starts a bounded number of async lanes that share one atomic index, so each
 * target is taken by exactly one lane and passed to ProbeDefaultTarget. When the lanes end, it
 * removes temporary IPs from subnets found silent, writes a status line, then resets per-profile
 * results, the grid and the cancellation state. PrepareEtl refuses the file being captured and
 * converts any other on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit {
public partial class MainForm : Form {

    /// <summary>
    /// Sets probing and a new defaultProbeCancel before any await, so ControlsState and other
    /// handlers see an active probe. Both are reset in the finally block.
    /// </summary>
    async Task DefaultProfileProbe(AdapterInfo adapter, List<DefaultProfile> profiles, List<ProbeTarget> targets, Dictionary<string, string> added) {
        probing = true;
        defaultProbeCancel = new CancellationTokenSource();
        CancellationToken token = defaultProbeCancel.Token;
        ControlsState();
        int responded = 0, finished = 0;
        int next = 0;
        // Lane count is clamped to at least 1 and at most one per target. If ProbeConcurrency were
        // 8, then 3 targets give 3 lanes and 0 targets give 1 lane, which exits on its first loop.
        int laneCount = Math.Max(1, Math.Min(ProbeConcurrency, targets.Count));
        HashSet<string> respondingAddresses = new HashSet<string>(), answered = new HashSet<string>();
        // Profiles without addresses are marked ReferenceOnly and not ProbeWaiting. The finally
        // block replaces only results still holding ProbeWaiting.
        foreach (DefaultProfile profile in profiles) probeResults[profile] = new List<Txt> { profile.Addresses.Length == 0 ? ReferenceOnly : ProbeWaiting };
        probeTotal = targets.Count; probeDone = probeResponded = 0;
        FillDefaults();
        try {
            try {
                var locals = LocalMacs();
                // Every address of every default profile, plus each unicast address on every local
                // NIC, goes into the excluded set handed to ProbeDefaultTarget.
                HashSet<string> excluded = new HashSet<string>(DefaultProfiles.All.SelectMany(p => p.Addresses));
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
                        excluded.Add(u.Address.ToString());
                Func<Task> lane = async () => {
                    while (!token.IsCancellationRequested) {
                        // Increment returns the new value, so subtracting 1 gives each lane a
                        // distinct index. With 3 targets and 2 lanes, the indexes 0, 1 and 2 are
                        // claimed once each, and the next claims, 3 and 4, end both lanes.
                        int i = Interlocked.Increment(ref next) - 1;
                        if (i >= targets.Count) break;
                        ProbeTarget target = targets[i];
                        // The counters are shared by all lanes, so they change only through
                        // Interlocked. Cancellation is checked only before a target is claimed, so
                        // a target already in flight still finishes.
                        if (await ProbeDefaultTarget(adapter, target, locals, excluded, added, respondingAddresses, answered, token))
                            Interlocked.Increment(ref responded);
                        Interlocked.Increment(ref finished);
                    }
                };
                // WhenAll waits for every lane. If one throws, the exception reaches the catch
                // below only after the rest have stopped.
                await Task.WhenAll(Enumerable.Range(0, laneCount).Select(_ => lane()).ToList());
                // The totals are published only on the success path. After a failure they keep the
                // zeros set before the try.
                probeDone = finished;
                probeResponded = responded;
                // Temporary IPs in subnets that SilentSubnet flags are removed on the thread pool.
                // IPs in answering subnets remain, as the status text tells the user.
                List<string> unused = added.Keys.Where(ip => SilentSubnet(ip, added, answered)).ToList();
                int removed = 0;
                if (unused.Count > 0)
                    removed = await Task.Run(() => RemoveTemporaryIps(adapter, unused));
                scanState.Text = L.F(
                    "{0} · 完成 {1}/{2} · {3} 个地址有响应{4}{5}",
                    "{0} · {1}/{2} done · {3} address(es) answered{4}{5}",
                    token.IsCancellationRequested ? L.T("已停止", "Stopped") : L.T("探测完成", "Probe finished"),
                    finished, targets.Count, responded,
                    removed > 0 ? L.F("；已清理 {0} 个无响应网段的临时 IP", "; removed {0} temporary IP(s) from silent subnets", removed) : L.Mix(""),
                    answered.Count > 0 ? L.T("；有响应网段的临时 IP 保留，可点击底部“恢复网卡原设置”。", "; temporary IPs in answering subnets stay (\"Restore adapter\" at the bottom removes them).") : L.T("。", "."));
                Log(scanState.Text);
            } catch (Exception e) {
                // The catch covers both the lanes and the cleanup, so a failure in
                // RemoveTemporaryIps is reported the same way.
                scanState.Text = L.T("探测失败 · 详见日志", "Probing failed · see the log");
                Error(e);
            }
        } finally {
            // A result still holding only the waiting marker (matched by its Zh text) means no
            // lane reached that profile, through cancellation or an exception. It is relabelled so
            // the grid doesn't show it as pending.
            foreach (DefaultProfile profile in profiles) {
                if (probeResults[profile].Count == 1 && probeResults[profile][0].Zh == ProbeWaiting.Zh)
                    probeResults[profile] = new List<Txt> { L.T("未探测（任务已结束）", "Not probed (run ended)") };
            }
            // Rows are matched to results through their Tag. Column 4 receives the lines joined
            // with CRLF.
            foreach (DataGridViewRow r in defaultsGrid.Rows) {
                List<Txt> values; if (probeResults.TryGetValue((DefaultProfile)r.Tag, out values)) r.Cells[4].Value = string.Join("\r\n", values.Select(x => (string)x));
            }
            // Disposed and then nulled, so later code sees no running probe. probing is cleared
            // before ControlsState re-enables the controls.
            defaultProbeCancel.Dispose();
            defaultProbeCancel = null;
            probing = false;
            ControlsState();
        }
        // A close requested during the probe is carried out here, after cleanup, by releasing the
        // interfaces with closeAsks.
        if (closeAfterProbe) {
            closeAfterProbe = false;
            await ReleaseInterfaces(closeAsks);
        }
    }

    /// <summary>
    /// Returns null when NeedAdmin fails. The path is compared case-insensitively against the live
    /// capture, and any other file is converted off the UI thread.
    /// </summary>
    async Task<string> PrepareEtl(string file) {
        if (!NeedAdmin()) return null;
        if (backend.OwnsCapture && string.Equals(file, backend.EtlPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(L.T(
                "此记录正在采集，请先停止并分析。", "This record is still being captured; stop and analyze it first."));
        return await Task.Run(() => backend.ConvertEtl(file));
    }

    /// <summary>
    /// Shared state and callbacks for checks on the form. Check throws with a FAIL prefix on a
    /// false condition, and otherwise appends PASS.
    /// </summary>
    sealed class SelfTest {
        public List<string> results;
        public Action<bool, string> check;
        public Func<Control, IEnumerable<Control>> all;
        public DefaultProfile unofficial;
        public int elevationCount;
        public bool resumed;
        public string asked;
        public Func<Func<Task>, Task> fromLoop;
        public int uiThread;
        public bool offThread;
        public EventHandler watchThread;
        public string originalCapture;
        public string fakeEtl;
        public List<string> identified;
        public List<ProbeTarget> probed;
        public MainForm form;

        internal void Check(bool ok, string name) {
            if (!ok) throw new Exception("FAIL: " + name);
            results.Add("PASS: " + name);
        }

        /// <summary>
        /// Yields each child before that child's own subtree. Recursion goes through the all
        /// delegate, so all must be set before this is called.
        /// </summary>
        internal IEnumerable<Control> Descendants(Control c) {
            return c.Controls.Cast<Control>().SelectMany(x =>
                new Control[] { x }.Concat(all(x)));
        }

        internal bool IsUnofficialRow(DataGridViewRow r) { return r.Tag == unofficial; }

        internal void CountElevation(bool resume) {
            elevationCount++; resumed = resume;
        }

        internal DialogResult ConfirmSilently(string operation) {
            asked = operation;
            return DialogResult.OK;
        }

        /// <summary>
        /// Sets offThread when the event is raised on any thread other than uiThread.
        /// </summary>
        internal void WatchThread(object s, EventArgs e) {
            if (Thread.CurrentThread.ManagedThreadId != uiThread) offThread = true;
        }

        /// <summary>
        /// Answers by argument. status depends on whether the backend owns a capture, stop sleeps
        /// 100 ms and then returns ok, and etl2pcap copies originalCapture to fakeEtl's .pcapng
        /// path.
        /// </summary>
        internal CommandResult RunCommand(string args) {
            if (args == "list")
                return new CommandResult { Code = 0, Output = "17 02-00-00-00-00-01 Demo" };
            if (args == "status")
                return new CommandResult { Code = 0, Output = form.backend.OwnsCapture ? "Log: " + fakeEtl : "none" };
            if (args == "stop")
                Thread.Sleep(100);
            if (args.StartsWith("etl2pcap"))
                File.Copy(originalCapture, Path.ChangeExtension(fakeEtl, ".pcapng"));
            return new CommandResult { Code = 0, Output = "ok" };
        }

        /// <summary>
        /// Pumps the message loop every 10 ms until the task completes, so continuations posted to
        /// the UI thread can run. GetResult rethrows any failure.
        /// </summary>
        internal bool RunFromLoop(Func<Task> run) {
            Task task = fromLoop(run);
            while (!task.IsCompleted) {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            task.GetAwaiter().GetResult();
            return true;
        }

        internal void OnRowsAdded(object s, DataGridViewRowsAddedEventArgs e) {
            watchThread(s, e);
        }

        internal List<string> Identify(AdapterInfo adapter, string ip, CancellationToken token) {
            // Locked because lanes can call this concurrently.
            lock (identified) identified.Add(ip);
            return new List<string> { "Redfish：Demo BMC（Redfish 1.0.0）" };
        }

        internal string ReadMac(AdapterInfo adapter, ProbeTarget target, CancellationToken token) {
            if (adapter.Id != ((AdapterInfo)form.adapters.Items[0]).Id) throw new Exception("wrong adapter");
            probed.Add(target);
            if (probed.Count == 1) throw new IOException("simulated candidate failure");
            return (probed.Count == 3 || target.Ip == "192.168.128.101") ? "02:00:00:00:00:09" : "";
        }

        /// <summary>
        /// Needs at least three probed targets, because it reads index 2.
        /// </summary>
        internal bool HasConflictCandidate(Finding f) { return f.Ip == probed[2].Ip && f.Mac == "02:00:00:00:00:09"; }

        internal string CancelDuringSweep(AdapterInfo adapter, ProbeTarget target, CancellationToken token) {
            probed.Add(target);
            // Cancels the form's probe from inside a lane, so the lanes stop after their current
            // target.
            form.defaultProbeCancel.Cancel();
            return "02:00:00:00:00:09";
        }

        internal async Task RunHistoryChecks() {
            // Yields first, so the caller gets a pending task before HistoryChecks runs.
            await Task.Yield();
            form.HistoryChecks(check, all);
        }
    }

    sealed class IdentificationSim {
        public SelfTest test;
        public System.Collections.Generic.List<string> launched;
        public System.Collections.Generic.HashSet<int> ports;
        public bool askedUser;
        public System.Collections.Generic.List<string> prompts;
        public string local;
        public string maskShown;

        internal HashSet<int> OpenPorts(AdapterInfo adapter, string ip) { return new HashSet<int>(ports); }
        internal void Launch(string file, string arguments) { launched.Add(file + " " + arguments); }
        internal string AskUser(string ip) { askedUser = true; return "USERID"; }

        /// <summary>
        /// Records the dialog title with the texts of its labels and check boxes, keeps LocalIp and
        /// Mask, and cancels the dialog.
        /// </summary>
        internal DialogResult Prompt(AddressDialog dialog) {
            prompts.Add(dialog.Text + "\r\n" + string.Join("\r\n", test.all(dialog).Where(c => c is Label || c is CheckBox).Select(c => c.Text)));
            local = dialog.LocalIp;
            maskShown = dialog.Mask;
            return DialogResult.Cancel;
        }
    }

    sealed class SweepLaneSim {
        public SelfTest test;
        public int inFlight;
        public int peak;
        public int calls;
        public object gate;
        public List<ProbeTarget> swept;

        /// <summary>
        /// Measures peak concurrency. inFlight changes atomically and peak is raised under gate,
        /// while the 20 ms sleep makes calls overlap. With three calls overlapping, now reaches 3
        /// and peak becomes 3.
        /// </summary>
        internal string ReadMacSlowly(AdapterInfo adapter, ProbeTarget target, CancellationToken token) {
            int now = Interlocked.Increment(ref inFlight);
            lock (gate) peak = Math.Max(peak, now);
            Interlocked.Increment(ref calls);
            Thread.Sleep(20);
            Interlocked.Decrement(ref inFlight);
            return target.Ip == "192.168.128.101" ? "02:00:00:00:00:0a" : "";
        }

        internal string RecordSweep(AdapterInfo adapter, ProbeTarget target, CancellationToken token) {
            // Locked because several lanes append at once.
            lock (swept) swept.Add(target);
            return "";
        }
    }

    sealed class FeedbackPump {
        public FeedbackDialog dialog;

        /// <summary>
        /// Pumps until Sending completes, then pumps once more so messages posted on completion are
        /// handled.
        /// </summary>
        internal void WaitForSending() {
            while (!dialog.Sending.IsCompleted) {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Application.DoEvents();
        }
    }

    sealed class FeedbackSim {
        public FeedbackPump pump;
        public List<string> links;
        public int sends;

        internal bool OpenLink(string link) {
            links.Add(link);
            return true;
        }

        /// <summary>
        /// Counts the attempt and returns only a Problem, with Sent left false.
        /// </summary>
        internal FeedbackResult SendOffline(FeedbackItem x) {
            sends++;
            return new FeedbackResult { Problem = "找不到 kitsite-cn.example，电脑可能没有连接外网。" };
        }

        internal FeedbackResult SendAccepted(FeedbackItem x) {
            sends++;
            return new FeedbackResult { Sent = true, Reference = "FB-7" };
        }
    }
}
}
