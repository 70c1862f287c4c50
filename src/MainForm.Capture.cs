/*
 * Runs the capture-based address probe on the main form and shows its results. BeginCapture starts
 * a backend recording on the selected adapter and arms the timer and an optional live frame
 * reader. EndCapture stops the recording, analyzes it off the UI thread and merges it into the
 * shared report, which ShowReport redraws into the grid. UpdateHome, ShowRun, ShowMiss and RunText
 * turn a link assessment and the picked result into the status line, progress bar and fallback
 * buttons. Identify requests are de-duplicated by normalized MAC and IP, and each new one is
 * chained onto the previous identify task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit {
public partial class MainForm : Form {

 /// <summary>
 /// Returns without doing anything when no adapter is selected, another operation is busy, the
 /// backend already owns a capture, or the admin check fails.
 /// </summary>
 async Task BeginCapture() {
  var a = adapters.SelectedItem as AdapterInfo;
  if (a == null || busy || backend.OwnsCapture) return;
  if (!EnsureAdmin(L.T("开始探测 IP", "Start IP probe"), true)) return;
  // Per-run state is reset first. identifyChain becomes a completed task, so new identify requests
  // do not queue behind the previous run's chain.
  preview = false; report = null; homeRun = null; identifyChain = Task.FromResult(true); identifyWaiting.Clear(); grid.Rows.Clear(); ShowReport();
  // One record per run, named by its start time; its PCAPNG and CSV later sit beside it under the
  // same name.
  var etl = Path.Combine(captureDirectory, "capture-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".etl");
  // busy is set before the await so ControlsState disables the controls and a second click stops
  // at the guard above.
  busy = true; ControlsState();
  status.Text = L.T("正在启动采集…", "Starting the capture…");
  // backend.Start runs on a worker thread. An exception is reported through Error, and busy is
  // cleared in finally either way.
  try { await Task.Run(() => backend.Start(a, etl)); }
  catch (Exception ex) { Error(ex); }
  finally { busy = false; }
  // Success is judged by whether the backend now owns a capture, not by the absence of an
  // exception. If it does not, only the controls are refreshed.
  if (!backend.OwnsCapture) { ControlsState(); return; }
  // The local MAC set is taken once at start and reused by EndCapture, so live and final analysis
  // exclude the same adapters.
  capturePath = etl; captureLocals = LocalMacs();
  // linkWasUp is seeded here so the first tick sees a link-up edge only when the link was down at
  // capture; a tick during the awaits of StartProbe may move it on.
  linkAtCapture = linkWasUp = LinkUp(a.Id);
  // duration is copied out of the clock because ShowRun falls back to it when the home run has no
  // positive duration.
  runClock = new RunClock((int)seconds.Value); duration = runClock.Duration;
  // These counters are zeroed so the tick schedule starts fresh for this run.
  nextSnapshot = 0; snapshotFailures = 0; nextIpv6Probe = 0;
  // Live frames need the adapter's pktmon component; without it the run refreshes from snapshots.
  liveCapture = backend.Component > 0 ? new LiveCapture(backend.Component, captureLocals) : null;
  // running is set before the timer starts so the first tick already sees an active run.
  running = true; captureClock.Restart(); timer.Start();
  status.Text = L.T("采集中，等待设备地址…", "Capturing; waiting for device addresses…");
  Log(L.F("开始采集“{0}”，记录：{1}", "Capturing on \"{0}\"; record: {1}", a.Name, Path.GetFileName(etl)));
  ControlsState();
 }

 /// <summary>
 /// The comparison ignores case, so the same MAC written in upper or lower case counts as one local
 /// address.
 /// </summary>
 HashSet<string> LocalMacs() { return new HashSet<string>(Backend.Adapters().Select(x => x.Mac), StringComparer.OrdinalIgnoreCase); }

 /// <summary>
 /// The capture is stopped and converted off the UI thread; the full record is then merged into the
 /// live results, which keep their identity hints and leases, and the CSV is left beside the
 /// record.
 /// </summary>
 async Task EndCapture() {
  // Nothing to stop when no capture is owned, and a stop during another busy operation is ignored.
  if (!backend.OwnsCapture || busy) return;
  // The timer stops first so no tick runs during teardown. Pending live frames are then drained
  // before the reader is disposed, so the last frames still reach the report.
  running = false; timer.Stop(); captureClock.Stop();
  EndDirectLink();
  DrainLiveCapture();
  if (liveCapture != null) { liveCapture.Dispose(); liveCapture = null; }
  // Falls back to a fresh local MAC set if none was recorded at start.
  var etl = backend.EtlPath; var locals = captureLocals ?? LocalMacs();
  busy = true; ControlsState();
  status.Text = L.T("正在停止采集并分析记录…", "Stopping the capture and analyzing the record…");
  bool saved = false;
  try {
   // Stop and the full analysis both run on a worker thread. With no live report the full result
   // becomes the report; otherwise it is merged in with MergeSnapshot.
   var full = await Task.Run(() => Report.FromCapture(backend.Stop(), locals, true));
   if (report == null) report = full; else report.MergeSnapshot(full);
   // saved here means the full record was analyzed, so the CSV fallback below is skipped.
   saved = true;
  } catch (Exception ex) { Log(L.F("记录未能完整分析，保留实时结果：{0}", "The record could not be fully analyzed; the live results are kept: {0}", ex.Message)); }
  try {
   // Without a readable capture the live results are what the run found, so they are saved instead.
   if (!saved && report != null && !backend.OwnsCapture) { Report.WriteCsv(Path.ChangeExtension(etl, ".csv"), report.Sorted()); saved = true; }
  } catch (Exception ex) { Log(L.F("结果未能保存：{0}", "The results could not be saved: {0}", ex.Message)); }
  finally { busy = false; }
  // capturePath is cleared whether or not anything was saved.
  capturePath = null;
  if (saved) Log(L.F("探测结束，记录已保存：{0}", "Probe finished; record saved: {0}", Path.ChangeExtension(etl, ".csv")));
  ShowReport();
 }

 public void LoadPreview(string file) {
  // The fixed MAC in the set is treated as the local adapter, so its entries are marked local and
  // left out of the grid.
  report = CaptureFile.Read(file, new HashSet<string> { "02:00:00:00:00:01" });
  capturePath = file;
  ShowReport(); Log(L.F("演示文件：{0}", "Demo file: {0}", Path.GetFileName(file)));
 }

 void ShowReport() {
  // A choice counts as manual when the selected row is not the one this method last picked on its
  // own, whose key is kept in autoRow.
  var selected = Selected(); var manualChoice = selected != null && RowKey(selected) != autoRow;
  grid.Rows.Clear();
  if (report == null) {
   resultCount.Text = ""; ControlsState();
   return;
  }
  // Found returns an empty result when there is no home run or the link forbids probing, so best
  // is null on switch or router links.
  var best = Found(DirectLink.Assess(report)).Best;
  var peers = report.Sorted().Where(x => !x.Local).ToList();
  // Local entries are dropped, and IPv6 entries that DirectLink.Ipv6Hidden reports for this peer
  // list are filtered out.
  var shown = peers.Where(x => !DirectLink.Ipv6Hidden(x, peers)).ToList();
  // Remove returns false when best was filtered out, so best moves to the top only if it is
  // actually shown.
  if (best != null && shown.Remove(best)) shown.Insert(0, best);
  foreach (var f in shown) {
   // A row is waiting when it has no identity yet and its port key is in identifyWaiting. Its
   // identity cell then shows IdentifyWaits in muted colour.
   var own = report.IdentityFor(f.Mac); var waiting = own.Length == 0 && identifyWaiting.Contains(PortKey(f));
   // Column order is IP, MAC, role, confidence, identity, evidence, mask, VLAN, count, vendor.
   // Cells 4 and 5 are addressed by index below, so inserting a column before them shifts those
   // references.
   var row = grid.Rows[grid.Rows.Add(new object[]{ (string)L.D(f.Ip), f.Mac, (string)L.D(f.Role), (string)L.D(f.Confidence), waiting ? (string)IdentifyWaits : (string)L.D(own), (string)L.D(f.EvidenceText), f.Mask.Length > 0 ? f.Mask : (string)L.T("未知", "unknown"), (string)L.D(f.Vlan), f.Count, (string)L.D(MacVendors.Lookup(f.Mac)) })];
   // The Finding in Tag is what Selected, RowKey matching and ExportCsv read back.
   row.Tag = f; row.Cells[5].ToolTipText = L.D(f.EvidenceText);
   row.Cells[4].ToolTipText = waiting ? L.T("本机网卡还没有该网段的地址，读不到设备信息。打开网页、SSH 或 Telnet 时会先询问为本机添加同网段 IP，添加后自动识别。", "The adapter has no address in this subnet yet, so the device cannot be read. Opening its web page, SSH or Telnet first offers to add a same-subnet IP; the device is identified once it is added.") : L.D(own);
   if (waiting) row.Cells[4].Style.ForeColor = Theme.Muted;
  }
  resultCount.Text = L.F("{0} 条线索", "{0} clues", grid.Rows.Count);
  status.Text = L.F("{0}{1} 条地址 / 设备线索", "{0}{1} address / device clues", preview ? L.T("演示数据 · ", "Demo data · ") : backend.OwnsCapture ? L.T("探测中 · ", "Probing · ") : L.T("探测结束 · ", "Probe finished · "), grid.Rows.Count);
  if (grid.Rows.Count > 0) {
   grid.ClearSelection();
   // Rows are matched by RowKey rather than by reference, because the grid is rebuilt from new
   // Finding objects on each call.
   Func<Finding, DataGridViewRow> find = f => f == null ? null : grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(x => RowKey((Finding)x.Tag) == RowKey(f));
   var row = manualChoice ? find(selected) : null;
   // A manual choice is kept if its row still exists. Otherwise the order is best, then the
   // previous selection, then the first row, and autoRow records that pick as automatic.
   if (row == null) { row = find(best) ?? find(selected) ?? grid.Rows[0]; autoRow = RowKey((Finding)row.Tag); }
   row.Selected = true;
  }
  ControlsState();
 }
 /// <summary>
 /// Findings with the same MAC and IP but different VLAN values get different keys and stay
 /// separate rows.
 /// </summary>
 static string RowKey(Finding f) { return f.Mac + "|" + f.Ip + "|" + f.Vlan; }

 /// <summary>
 /// Only the first selected row is used.
 /// </summary>
 Finding Selected() { return grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as Finding; }
 void SelectionChanged() {
  var f = Selected();
  // Only an Ip that parses as an address enables actions, so placeholder text in that field
  // disables copy and open.
  var addressable = f != null && System.Net.IPAddress.TryParse(f.Ip, out _);
  copy.Enabled = !busy && addressable;
  // The open actions are also off for local entries and for entries whose Confidence contains
  // "冲突".
  browser.Enabled = sshItem.Enabled = telnetItem.Enabled = forwardItem.Enabled = !busy && addressable && !f.Local && !f.Confidence.Contains("冲突");
  // Available controls visibility, separately from Enabled. SSH stays listed when nothing
  // addressable is selected, while Telnet appears only for an addressable entry where OffersTelnet
  // holds.
  sshItem.Available = !addressable || OffersSsh(f); telnetItem.Available = addressable && OffersTelnet(f);
  brandDefaults.Enabled = f != null && !f.Local;
  if (selectionLabel != null) selectionLabel.Text = f == null ? L.T("选中一行后可直接操作", "Select a row to act on it") : L.F("已选 {0}", "Selected {0}", L.D(f.Ip));
  NetworkControls();
 }
 /// <summary>
 /// Copies the menu items' states onto the selection bar, so it must run after SelectionChanged has
 /// updated them. It returns if the bar was never built.
 /// </summary>
 void SyncSelectionBar() {
  if (selOpen == null) return;
  selOpen.Enabled = browser.Enabled; selSsh.Enabled = sshItem.Enabled; selSsh.Visible = sshItem.Available;
  selTelnet.Enabled = telnetItem.Enabled; selTelnet.Visible = telnetItem.Available;
  selCopy.Enabled = copy.Enabled; selConfigure.Enabled = configure.Enabled; selClear.Enabled = clearSubnet.Enabled;
 }
 /// <summary>
 /// Clipboard access can throw ExternalException; the failure is logged rather than raised.
 /// </summary>
 void CopyAddress(Finding f) { if (f == null) return; try { Clipboard.SetText(f.Ip); Log(L.F("已复制：{0}", "Copied: {0}", f.Ip)); } catch (ExternalException ex) { Log(L.F("复制失败：{0}", "Copying failed: {0}", ex.Message)); } }
 void ExportCsv() {
  if (report == null) return;
  // Exports the grid as currently shown (filtered and reordered), not report.Sorted() as the
  // fallback in EndCapture does.
  using (var dialog = new SaveFileDialog { Filter = L.T("CSV 表格|*.csv", "CSV table|*.csv"), FileName = L.T("BMC发现结果.csv", "BMC results.csv") }) if (dialog.ShowDialog(this) == DialogResult.OK)
   try { var rows = grid.Rows.Cast<DataGridViewRow>().Select(x => (Finding)x.Tag); Report.WriteCsv(dialog.FileName, rows); Log(L.F("已导出当前显示的结果：{0}", "Exported the results shown: {0}", dialog.FileName)); }
   catch (Exception ex) { Error(ex); }
 }
 Label ScopeNote() {
  scopeNote = Theme.Caption(L.T("此功能支持不限网段探测；支持任何本地 IP 配置开始", "Any subnet; start with any laptop IP settings"), Theme.Ui(10f), Theme.AccentText); scopeNote.Margin = Padding.Empty; scopeNote.UseMnemonic = false;
  // Each call adds another tick handler to linkWatch.
  linkWatch.Tick += async (s, e) => {
   // watching stops a tick from starting a second WatchLink while an earlier one is still
   // awaiting.
   if (watching || busy) return; watching = true;
   try { await WatchLink(); } finally { watching = false; }
  }; Disposed += (s, e) => linkWatch.Dispose(); return scopeNote;
 }

 async Task WatchLink() {
  var a = adapters.SelectedItem as AdapterInfo;
  // The check waits 1500 ms when the link is up and 800 ms when it is down.
  var wasUp = LinkUp(a == null ? null : a.Id);
  // A forced link state (LinkOverride) is read at once, so the self-test can run this synchronously.
  if (LinkOverride == null) await Task.Delay(wasUp ? 1500 : 800);
  // After the delay the check is dropped if anything changed: busy, running, disposed, or a
  // different adapter selected.
  if (busy || a == null || running || IsDisposed || !ReferenceEquals(a, adapters.SelectedItem)) return;
  // A null result means no definite answer, and the displayed state is left alone.
  var up = await WaitCableCheck(a, wasUp);
  if (up != null) ShowLink(a, (bool)up);
 }

 void ShowLink(AdapterInfo a, bool up) {
  var state = up ? "已连接" : "未连接";
  // The adapter list is redrawn only when the state text actually changes.
  if (a.State != state) { a.State = state; AdapterTexts(a); adapters.Invalidate(); }
 }

 void ShowPlugPrompt(bool cableIn) {
  // Keeps at most one prompt open by closing any previous one first; the new one is centred over
  // the form.
  ClosePlugPrompt();
  if (IsDisposed) return;
  var prompt = new PlugDialog(cableIn) { StartPosition = FormStartPosition.Manual };
  prompt.Location = new Point(Left + (Width - prompt.Width) / 2, Top + (Height - prompt.Height) / 2);
  // The field is cleared only if it still refers to this prompt, so closing a replaced prompt
  // cannot clear its successor.
  prompt.FormClosed += (s, e) => { if (ReferenceEquals(plugPrompt, prompt)) plugPrompt = null; };
  plugPrompt = prompt; prompt.Show(this);
 }

 /// <summary>
 /// The field is nulled before Close, so the FormClosed handler finds no match and leaves it alone.
 /// </summary>
 void ClosePlugPrompt() { var p = plugPrompt; plugPrompt = null; if (p != null && !p.IsDisposed) p.Close(); }

 void AddRunLine(Card tools) {
  runState = Theme.Caption("", Theme.Ui(9.5f, FontStyle.Bold), Theme.Text); runState.Margin = Theme.Pad(0, 0, 12, 0);
  runTime = Theme.Caption("", Theme.Mono(9.5f), Theme.Muted); runTime.Margin = Theme.Pad(12, 0, 0, 0);
  runBar.Margin = Padding.Empty;
  missDefaults = Btn(L.T("探测默认地址…", "Probe default addresses…"), ButtonKind.Secondary, null, ButtonSize.Small);
  missLookup = Btn(L.T("查默认管理口 IP", "Look up default IPs"), ButtonKind.Secondary, null, ButtonSize.Small);
  missDefaults.Margin = Theme.Pad(8, 0, 0, 0); missLookup.Margin = Theme.Pad(8, 0, 0, 0);
  // The defaults probe starts only with an adapter selected, no probe running, a home run present
  // and the link up.
  missDefaults.Click += async (s, e) => { if (adapters.SelectedItem is AdapterInfo a && !probing && homeRun != null && LinkUp(a.Id)) await StartProbeWithDefaults(); };
  missLookup.Click += (s, e) => SelectFeaturePage(2);
  runLine = new TableLayoutPanel { RowCount = 1, ColumnCount = 5, Margin = Theme.Pad(0, 0, 0, 4), Padding = Padding.Empty, Visible = false };
  runLine.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  var cells = new Control[] { runState, runBar, runTime, missDefaults, missLookup };
  // Five columns: the bar in column 1 takes all remaining width, the state label anchors left, and
  // the rest anchor right.
  for (int i = 0; i < cells.Length; i++) { runLine.ColumnStyles.Add(i == 1 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.AutoSize)); cells[i].Anchor = i == 1 ? AnchorStyles.Left | AnchorStyles.Right : i == 0 ? AnchorStyles.Left : AnchorStyles.Right; runLine.Controls.Add(cells[i], i, 0); }
  tools.Controls.Add(runLine);
 }

 /// <summary>
 /// Negative values clamp to zero and fractions are truncated, e.g. 125.7 gives "2:05".
 /// </summary>
 static string Clock(double seconds) { var s = Math.Max(0, (int)seconds); return s / 60 + ":" + (s % 60).ToString("00"); }

 void ShowDefaultsFor(Finding f) {
  // brand is empty when nothing is selected or no report exists.
  var brand = f == null || report == null ? "" : HomeResult.Brand(report.IdentityFor(f.Mac), f.Mac);
  SelectFeaturePage(2);
  // The page switch always happens, but the brand is only filled in while the search is enabled.
  if (defaultSearch.Enabled) ShowBrand(brand);
 }

 /// <summary>
 /// True during a preview run, or when a direct-link plan exists and the backend owns a capture.
 /// </summary>
 bool RunListening { get { return previewRunning || (directPlan != null && backend.OwnsCapture); } }
 HomeResult Found(LinkAssessment link) { return homeRun == null || !link.AllowsProbing ? new HomeResult() : HomeResult.Pick(report, RunListening); }
 void UpdateHome() {
  if (runLine == null || listenPage == null || IsDisposed) return;
  var link = DirectLink.Assess(report);
  // Port checking is started for the best pick whenever one exists.
  var pick = Found(link); addressFound = pick.Best != null; if (addressFound) CheckPortsOnce(pick.Best);
  // Three outcomes: the live run line, the miss line when a home run exists without a found
  // address, or a hidden line.
  if (RunListening) ShowRun(link, pick);
  else if (homeRun != null && !addressFound) ShowMiss(link);
  else runLine.Visible = false;
 }
 static void Show(Label label, string text, Color color) {
  // Text and colour are assigned only on change, so repeated ticks with the same values set
  // nothing.
  if (label.Text != text) label.Text = text;
  if (label.ForeColor != color) label.ForeColor = color;
 }
 void ShowRun(LinkAssessment link, HomeResult pick) {
  // limit is the home run's positive Duration, else duration, and never below 1. With Duration 60
  // and previewElapsed 42 the line reads "0:42 / 1:00".
  var counted = previewRunning ? previewElapsed : captureClock.Elapsed.TotalSeconds; var limit = Math.Max(1, homeRun != null && homeRun.Duration > 0 ? homeRun.Duration : duration); var shown = previewRunning ? counted : runClock.Counted(counted);
  Tone tone; var state = RunText(link, pick, out tone);
  Show(runState, state, tone == Tone.Neutral ? Theme.Text : Theme.Fore(tone));
  Show(runTime, Clock(shown) + " / " + Clock(limit), Theme.Muted);
  // Value is clamped to limit so the bar never exceeds its maximum.
  runBar.Maximum = limit; runBar.Value = (int)Math.Min(limit, shown);
  runBar.Visible = runTime.Visible = true; missDefaults.Visible = missLookup.Visible = false;
  if (tips.GetToolTip(runState).Length > 0) tips.SetToolTip(runState, "");
  runLine.Visible = true;
 }
 Txt RunText(LinkAssessment link, HomeResult pick, out Tone tone) {
  // The first matching case wins: link warnings, then a pending question, found results, probing
  // or DHCP, and finally neutral waiting text.
  tone = Tone.Warn;
  if (link.SwitchSeen) return L.T("检测到交换机：只监听，不修改网卡", "Switch detected: listening only, the adapter is not changed");
  if (link.RouterSeen) return L.T("对端是路由器或网关：只监听，不修改网卡", "The peer is a router or gateway: listening only, the adapter is not changed");
  // More than two peer MACs is taken as a switch, e.g. three MACs give the listening-only message.
  if (link.PeerMacs > 2) return L.F("对端 {0} 个 MAC，可能接了交换机：只监听", "{0} peer MACs, probably a switch: listening only", link.PeerMacs);
  tone = Tone.Info; if (asking != null) return L.T("等待你回答询问", "Waiting for your answer");
  tone = Tone.Ok;
  if (pick.Pending) return L.F("已分配 {0}，等待设备使用", "{0} assigned, waiting for the device to use it", pick.Best.Ip);
  if (pick.Best != null) return L.F("已找到设备地址 {0}，仍在监听", "Device address found: {0}; still listening", pick.Best.Ip);
  tone = Tone.Info;
  if (probing) return L.F("正在探测默认地址 {0} / {1}", "Probing default addresses {0} / {1}", probeDone, probeTotal);
  if (dhcpService.Running && lastEngine != null) return L.F("本机 DHCP 已开启，设备将分配到 {0}", "Local DHCP is on; the device gets {0}", lastEngine.ClientIp);
  tone = Tone.Neutral;
  // Waiting for the link is only reported for real runs, never for previews.
  if (!previewRunning && runClock.WaitingForLink) return L.F("等待网线接通，接通后计时 {0} 秒", "Waiting for the link; {0} s count from link-up", runClock.Duration);
  if (directPlan != null && directPlan.ReplugDue) return L.F("网线已插着：先监听 {0} 秒，没找到再提示重插", "Cable already in: listening {0} s before asking to replug", 10d);
  // With no report or no peer MACs the device has not been seen at all; otherwise it was seen but
  // has no IP yet.
  return report == null || link.PeerMacs == 0 ? L.T("正在探测，等待设备回应", "Probing, waiting for the device") : L.T("正在探测 · 已发现设备，等待它的 IP 地址", "Probing · device seen, waiting for its IP address");
 }
 void ShowMiss(LinkAssessment link) {
  runBar.Visible = runTime.Visible = false;
  // The defaults button needs probing allowed, a wired home run and defaults not yet started; the
  // lookup button needs only probing allowed.
  missDefaults.Visible = link.AllowsProbing && homeRun.Wired && !homeRun.DefaultsStarted; missLookup.Visible = link.AllowsProbing;
  Txt state, detail;
  if (!link.AllowsProbing) {
   state = link.RouterSeen ? L.T("网线接在路由器或网关上，只监听，没有修改网卡", "The cable leads to a router or gateway; listened only, the adapter was not changed") : L.T("网线接在交换机上，只监听，没有修改网卡", "The cable leads to a switch; listened only, the adapter was not changed");
   detail = L.T("要找 BMC，请把网线直接插到服务器的 BMC 专用管理口，再点“开始探测 IP”。", "To find the BMC, cable the server's dedicated BMC port directly, then click Start IP probe.");
  } else {
   var responded = report != null && report.Entries.Values.Any(x => !x.Local);
   // No non-local entry means no answer. Defaults started with a positive total gives the defaults
   // message; anything else means a device was seen without an IP.
   state = !responded ? L.T("没有找到设备地址：设备没有回应", "No address found: no answer from the device") : homeRun.DefaultsStarted && probeTotal > 0 ? L.F("没有找到设备地址：{0} 组默认地址都没有响应", "No address found: none of {0} defaults answered", probeTotal) : L.T("没有找到设备地址：发现了设备，但没有得到 IP", "No address found: device seen, but no IP");
   detail = L.T("1. 确认网线插在 BMC 专用管理口（常标 iDRAC、iLO、XCC、MGMT），而不是业务网口。\r\n2. 设备刚上电时 BMC 启动较慢，等 1 到 2 分钟后再探测一次。\r\n3. 知道品牌时，到“默认管理口 IP”页查它的默认地址，或扫描整个网段（掩码 255.255.255.0）。\r\n4. 发现了设备却一直没有 IP 时，管理口可能被关闭或设成了共享口，需要在 BIOS 或前面板查看设置。", "1. Make sure the cable is in the dedicated BMC port (often labelled iDRAC, iLO, XCC or MGMT), not a data port.\r\n2. A BMC starts slowly after power-on; wait 1 to 2 minutes and probe again.\r\n3. If you know the brand, look up its default address under \"Default IPs\", or scan the whole subnet (mask 255.255.255.0).\r\n4. If a device shows up but never an IP, the management port may be off or set to shared; check the setting in the BIOS or on the front panel.");
  }
  Show(runState, state, Theme.Text);
  // The tooltip is replaced only when its text differs.
  if (tips.GetToolTip(runState) != (string)detail) tips.SetToolTip(runState, detail);
  runLine.Visible = true;
 }

 /// <summary>
 /// Builds fixed demo states keyed by state: idle, running, found, dhcp, notfound, switch and
 /// router. Any other value keeps the base report of 37 packets and its home run.
 /// </summary>
 public void LoadProbePreview(string state) {
  var own = new HashSet<string> { "02:00:00:00:00:01" };
  report = new Report(own) { Packets = 37 };
  homeRun = new HomeRun { AdapterId = "", Duration = 60, Elapsed = TimeSpan.FromSeconds(58), Wired = true };
  // Only running, dhcp and switch count as live runs, at 42, 32 and 35 seconds elapsed.
  previewRunning = state == "running" || state == "dhcp" || state == "switch"; previewElapsed = state == "dhcp" ? 32 : state == "switch" ? 35 : 42;
  if (state == "idle") { report = null; homeRun = null; }
  if (state == "running") { report.Add("02:00:00:00:00:02", "fe80::2e0:4cff:fe68:129b", "未见标签", "IPv6 源地址（链路本地）", "源地址已观测", "", null); report.Add("02:00:00:00:00:02", "仅 MAC", "未见标签", "以太网报文，未见 IPv4", "仅发现链路设备", "", null); directPlan = new DirectLinkPlan { DefaultsOffered = true, DefaultsStarted = true }; probing = true; probeTotal = 33; probeDone = 14; probeResponded = 0; }
  if (state == "found") { var f = report.Add("02:00:00:00:00:02", "192.168.0.120", "未见标签", "默认候选地址 ARP 响应；候选系列：Dell PowerEdge 14G–17G / iDRAC9、iDRAC10；品牌/设备身份待核实", "源地址已观测", "", null); f.Identity.UnionWith(new[] { "Redfish：Dell Integrated Dell Remote Access Controller（Redfish 1.17.0）", "证书：Dell Inc.", "网页标题：iDRAC9" }); openPorts[PortKey(f)] = new HashSet<int> { 443, 80, 22 }; report.Add("02:00:00:00:00:02", "fe80::2e0:4cff:fe68:129b", "未见标签", "IPv6 源地址（链路本地）", "源地址已观测", "", null); homeRun.DefaultsStarted = true; homeRun.Finished = true; }
  if (state == "dhcp") { var f = report.Add("02:00:00:00:00:02", "192.168.70.100", "未见标签", "本机 DHCP ACK 已发送；访问前核实客户端", "ACK已发送/待验证", "255.255.255.0", "DHCP客户端"); f.Identity.Add("DHCP 主机名：idrac-7XK2M13"); report.Add("02:00:00:00:00:02", "待分配", "未见标签", "DHCP 客户端请求", "未取得 IPv4", "", "DHCP客户端"); }
  // previewRunning is on just for this redraw; it is then turned off and the run marked finished
  // at 75 s, so later updates show the miss line.
  if (state == "notfound") { report.Add("02:00:00:00:00:02", "仅 MAC", "未见标签", "以太网报文，未见 IPv4", "仅发现链路设备", "", null); previewRunning = true; SelectFeaturePage(0); ShowReport(); previewRunning = false; homeRun.Finished = true; homeRun.Elapsed = TimeSpan.FromSeconds(75); }
  if (state == "switch") { report.Packets = 412; report.Add("02:00:00:00:00:10", "仅 MAC", "未见标签", "LLDP 公告；对端是交换机", "仅发现链路设备", "", "疑似交换机").Identity.Add("LLDP 系统名：SW-ACCESS-03"); report.Add("02:00:00:00:00:11", "10.20.30.41", "未见标签", "ARP 源地址", "源地址已观测", "", null); report.Add("02:00:00:00:00:12", "10.20.30.42", "未见标签", "ARP 源地址", "源地址已观测", "", null); }
  // A single peer MAC sending from several IPv4 source addresses.
  if (state == "router") { report.Packets = 286; report.Add("68:A0:3E:5B:9B:0E", "192.168.3.1", "未见标签", "ARP 源地址；查询目标 192.168.3.100", "源地址已观测", "", null); foreach (var ip in new[] { "203.0.113.10", "203.0.113.11", "203.0.113.12" }) report.AddUnicastSource("68:A0:3E:5B:9B:0E", ip, "未见标签", "IPv4 源地址"); homeRun.Finished = true; }
  // No RowKey is empty, so any row still selected counts as a manual choice in this redraw and is
  // kept if present.
  autoRow = ""; SelectFeaturePage(0); ShowReport();
 }

 void InitializeDiscoveryFeatures() {
  sshItem.Click += async (s, e) => await OpenTerminal(Selected(), false);
  telnetItem.Click += async (s, e) => await OpenTerminal(Selected(), true);
  // Forwarding uses OpenWeb with its flag set.
  forwardItem.Click += async (s, e) => await OpenWeb(Selected(), true);
 }

 void Reidentify(Finding f) {
  var a = adapters.SelectedItem as AdapterInfo;
  if (f == null || a == null) return;
  // Removing the key lets QueueIdentify accept this MAC and IP again. The key uses the normalized
  // MAC, matching QueueIdentify.
  identifyRequested.Remove(Decoder.NormalizeMac(f.Mac) + "|" + f.Ip);
  QueueIdentify(a, f.Mac, f.Ip);
 }

 void Reached(Finding f) {
  if (f == null || f.Local) return;
  // Cached open ports, tried ports and the waiting mark are dropped so the device is checked
  // afresh before it is identified again.
  openPorts.Remove(PortKey(f)); portsTried.Remove(PortKey(f)); identifyWaiting.Remove(PortKey(f));
  Reidentify(f);
 }

 void QueueIdentify(AdapterInfo a, string mac, string ip) {
  mac = Decoder.NormalizeMac(mac);
  // HashSet.Add returns false for a known key, so each MAC and IP pair is queued once until
  // Reidentify clears it.
  if (!identifyRequested.Add(mac + "|" + ip)) return;
  identifyChain = IdentifyAfter(identifyChain, a, mac, ip);
 }
 /// <summary>
 /// Exposes the tail of the chain so callers can await all queued identify work.
 /// </summary>
 internal Task IdentifyIdle { get { return identifyChain; } }
 List<string> IdentifyCore(AdapterInfo a, string ip, CancellationToken token) {
  // When IdentifyOverride is set it replaces the real lookup entirely.
  if (IdentifyOverride != null) return IdentifyOverride(a, ip, token);
  var target = Discovery.ScopedAddress(ip, a.IfIndex);
  // IPv4 targets use the adapter's Ipv4Index; other families use IfIndex.
  return Identify.Run(target, Discovery.LocalSource(a, target), target.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? a.Ipv4Index : a.IfIndex, token);
 }

 bool SelectedLinkUp() {
  var a = adapters.SelectedItem as AdapterInfo;
  // False when no adapter is selected.
  return a != null && LinkUp(a.Id);
 }
}
}
