/*
 * These methods are self-checks on the main form. Each one reports through a check callback that
 * takes a pass flag and a message, and some also take an all function that lists a control's
 * descendants. They build real dialogs and windows, drive them through public members and override
 * hooks, and report what they find rather than throwing. Several change shared state for a while:
 * the selected feature page, Updates.Endpoint, the launch, prompt and update override delegates,
 * the window size and the bottom-bar visibility. Finally blocks put that state back, so the checks
 * can run one after another against the live form.
 */
using System;
using System.Linq;

namespace BmcKit
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Colors are compared by ARGB value. A control that still has black text or a 240,240,240
        /// background is taken as one showing native default colors.
        /// </summary>
        private void ThemeChecks(Action<bool, string> check, Func<System.Windows.Forms.Control, System.Collections.Generic.IEnumerable<System.Windows.Forms.Control>> all) {
      // Color equality also compares names, so Color.White == Color.FromArgb(255,255,255) is
      // false. Comparing ToArgb values avoids that.
      System.Func<System.Drawing.Color, System.Drawing.Color, bool> same = (a, b) => a.ToArgb() == b.ToArgb();
      Palette light = Palette.Light;
      check(same(light.Ground, System.Drawing.Color.FromArgb(244, 246, 248)) && same(light.Surface, System.Drawing.Color.White)
        && same(light.Accent, System.Drawing.Color.FromArgb(11, 110, 105)) && same(light.Text, System.Drawing.Color.FromArgb(23, 33, 43))
        && same(light.Side, System.Drawing.Color.FromArgb(19, 32, 45)) && same(light.ToneBack[2], System.Drawing.Color.FromArgb(255, 240, 210)) && same(light.ToneFore[1], System.Drawing.Color.FromArgb(21, 96, 59)),
        "GUI light palette keeps the original colors");
      // No native widget shows its own default colors.
      SelectFeaturePage(0);
      // The root is scanned along with its descendants. Each offender is described by its type
      // name and text, so a failure message says which control kept default colors.
      System.Func<System.Windows.Forms.Control, System.Collections.Generic.List<string>> natives = root => {
        var inside = new[] { root }.Concat(all(root));
        return inside.Where(c => c.ForeColor.ToArgb() == System.Drawing.Color.Black.ToArgb() || c.BackColor.ToArgb() == System.Drawing.Color.FromArgb(240, 240, 240).ToArgb())
          .Select(c => c.GetType().Name + " \"" + c.Text + "\"").ToList();
      };
      // This scans the form only in the state left by SelectFeaturePage(0), so controls on other
      // feature pages are not covered here.
      var leftover = natives(this);
      // The failure message lists at most six offenders; any beyond that are left out.
      check(leftover.Count == 0 && same(BackColor, light.Ground) && same(runLine.BackColor, light.Surface) && same(log.ForeColor, light.Text)
        && same(directLink.ForeColor, light.Danger),
        "GUI main window uses the palette, not native default colors; the direct-link confirmation is red" + (leftover.Count > 0 ? ": " + string.Join(", ", leftover.Take(6)) : ""));
      // The dialog is shown and DoEvents pumps pending messages before its content is read. The
      // using block disposes it even if a check fails.
      using (var help = new QuickGuideDialog()) {
        help.Show();
        System.Windows.Forms.Application.DoEvents();
        check(same(help.Content.BackColor, light.Surface) && help.Content.DetectUrls && help.Content.Text.Contains("https://kitsite-cn.example"),
          "GUI help window shows the site as a link");
      }
      // These are demo adapter and backup objects with one saved address. The dialogs below need
      // them to build their contents. The records path is a unique name under the temp folder and
      // is not created here.
      var adapter = new AdapterInfo { Name = "以太网（演示网卡）", Mac = "02:00:00:00:00:01", Id = "{00000000-0000-0000-0000-000000000012}", Ipv4Index = 12 };
      var backup = new NetworkBackup(); backup.Addresses.Add(new SavedAddress { Ip = "192.168.70.101", Mask = "255.255.255.0" });
      var records = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BMCKit-records-" + System.Guid.NewGuid().ToString("N"));
      // The dialogs are built but never shown. Their order matters: index 1 is cast to
      // AddressDialog below, and the last entry must stay the RecordWindow, whose controls are
      // checked for having no TabControl.
      var windows = new System.Collections.Generic.List<System.Windows.Forms.Form> {
        new AddressDialog(adapter, true, null, null),
        new AddressDialog(adapter, false, new Finding { Ip = "192.168.70.125", Vlan = "未见标签" }, null),
        new ClearSubnetDialog(adapter, new Finding { Ip = "192.168.70.100" }, backup),
        new AdminDialog("开始监听"),
        new PlugDialog(true),
        new RestoreDialog(new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,string>>{ new System.Collections.Generic.KeyValuePair<string,string>("以太网 2", "新增临时 IP 192.168.0.254") }),
        AskPreview("dhcp"), AskPreview("defaults"),
        new LoginDialog("192.168.0.120", "root"), new FeedbackDialog(),
        new RecordWindow(records, new System.Collections.Generic.HashSet<string>(), null),
      };
      // The finally block disposes every window even when a check throws, then reselects page 0.
      try {
        // Each offender is prefixed with its dialog's type name, so the combined list shows which
        // window it came from.
        var nativeBoxes = windows.SelectMany(d => natives(d).Select(x => d.GetType().Name + ": " + x)).ToList();
        bool paletteUsed = windows.All(d => same(d.ForeColor, light.Text))
                            && !all(windows.Last()).OfType<System.Windows.Forms.TabControl>().Any();
        check(nativeBoxes.Count == 0 && paletteUsed && same(((AddressDialog)windows[1]).DirectBox.ForeColor, light.Danger),
          "GUI dialogs and the history window use the palette, native boxes included; the same-subnet confirmation is red" + (nativeBoxes.Count > 0 ? ": " + string.Join(", ", nativeBoxes.Take(6)) : ""));
      } finally { foreach (var w in windows) w.Dispose(); SelectFeaturePage(0); }
    }

        /// <summary>
        /// The grid order is checked against DefaultProfiles.ListOrder, and then the list's
        /// grouping rules are checked one by one.
        /// </summary>
        private void ReferenceOrderChecks(Action<bool, string> check) {
      // The entries are grouped by brand, mainstream ones first, and a brand's own servers are
      // followed by its own storage arrays.
      var fromFile = DefaultProfiles.ListOrder(DefaultProfiles.All);
      // Each grid row carries its profile in Tag. The check requires the grid to show exactly the
      // ListOrder sequence, entry for entry.
      var shown = defaultsGrid.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Select(r => (DefaultProfile)r.Tag).ToList();
      var brands = fromFile.Select(DefaultProfiles.Brand).ToList();
      // A brand counts as grouped only if the slice from its first to its last index holds nothing
      // but that brand. For example, A,A,B,A fails because A's slice from 0 to 3 contains B.
      bool together = brands.Distinct().All(b => { int a = brands.IndexOf(b), z = brands.LastIndexOf(b); return brands.Skip(a).Take(z - a + 1).All(x => x == b); });
      // The condition lastCommon < firstPublished means every common brand comes before every
      // other brand. With no common brands, -1 < 0 passes. If every brand is common,
      // firstPublished is -1 and the check fails.
      int lastCommon = brands.FindLastIndex(b => DefaultProfiles.CommonBrands.Contains(b));
      int firstPublished = brands.FindIndex(b => !DefaultProfiles.CommonBrands.Contains(b));
      string[] kinds = { "服务器", "存储", "存储网络" };
      // Within each brand, the kind indexes must already be in ascending order. For example,
      // server, storage, server gives 0,1,0 against the sorted 0,0,1, so it fails. A kind that is
      // not in the array gets -1 and so must come first.
      bool kindsRight = fromFile.GroupBy(DefaultProfiles.Brand).All(g => g.Select(p => Array.IndexOf(kinds, p.Kind)).SequenceEqual(g.Select(p => Array.IndexOf(kinds, p.Kind)).OrderBy(k => k)));
      // The entries nobody has addresses for are marked as reference only.
      bool referenceOnlyMarked = defaultsGrid.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Where(r => ((DefaultProfile)r.Tag).Addresses.Length == 0)
        .All(r => (string)r.Cells[4].Value == "仅参考");
      // The list must also contain every profile exactly once by count, and its first entry must
      // have rank 0.
      check(shown.SequenceEqual(fromFile) && fromFile.Count == DefaultProfiles.All.Count && together && lastCommon < firstPublished && kindsRight && referenceOnlyMarked && DefaultProfiles.Rank(fromFile[0]) == 0,
        "GUI reference list groups brands, mainstream ones first, with servers before storage");
      // Single throws if no profile, or more than one, contains the fragment. That ends the method
      // with an exception instead of a failed check.
      System.Func<string, DefaultProfile> entry = model => DefaultProfiles.All.Single(p => p.Model.Contains(model));
      check(DefaultProfiles.Rank(entry("Huawei FusionServer V5")) == 0 && DefaultProfiles.Rank(entry("HPE MSA")) == 2 && DefaultProfiles.Rank(entry("MD32xx")) == 2
        && DefaultProfiles.Rank(entry("OceanStor V7")) == 1 && DefaultProfiles.Rank(entry("iLO 5、6、7")) == 3
        && !DefaultProfiles.HasPassword(entry("DS4700")) && DefaultProfiles.HasPassword(entry("iDRAC9")),
        "GUI reference ranks an entry by its fixed IP, default user and default password");
      // Between brands: HPE after Huawei and Dell, Inspur after HPE, and IBM after Inspur.
      check(brands.IndexOf("HPE") > brands.IndexOf("Huawei") && brands.IndexOf("HPE") > brands.IndexOf("Dell")
        && brands.IndexOf("Inspur") > brands.IndexOf("HPE") && brands.IndexOf("IBM") > brands.IndexOf("Inspur"),
        "GUI reference brand order follows how complete each brand's defaults are");
    }
    /// <summary>
    /// Updates.Parse is checked on fixed responses against the version 1.6.0. Then Updates.Check is
    /// run against a local mock server, and finally CheckForUpdates is run through override hooks.
    /// </summary>
    private void UpdateChecks(Action<bool, string> check) {
      // The response names the version to install and the page for it.
      var ahead = Updates.Parse("{\"version\":\"1.7.0\",\"url\":\"https://kitsite-cn.example/bmckit/\",\"notes\":\"修复若干问题\"}", "1.6.0");
      // The second domain is accepted as well.
      var bare = Updates.Parse("{\"version\":\"1.7.0\",\"url\":\"https://kitsite.example/bmckit/\"}", "1.6.0");
      // GitHub's release format is read too, and the page of that release is offered.
      var github = Updates.Parse("{\"url\":\"https://api.github.com/repos/torbelix/BMCKit/releases/1\","
        + "\"html_url\":\"https://github.com/torbelix/BMCKit/releases/tag/v1.6.1\",\"tag_name\":\"v1.6.1\",\"body\":\"Fixes\"}", "1.6.0");
      // An equal version is not newer and gives an empty Problem. An older version is not newer
      // either, even though its response has no url.
      var same = Updates.Parse("{\"version\":\"1.6.0\",\"url\":\"https://kitsite-cn.example/bmckit/\"}", "1.6.0");
      var older = Updates.Parse("{\"version\":\"1.5.9\"}", "1.6.0");
      // A sign-in page is no file at all: it has to announce the problem instead of claiming that
      // this version is already the latest.
      var broken = Updates.Parse("<html><title>Sign in</title></html>", "1.6.0");
      // Page is expected to be the response's url with the utm_source and utm_medium parameters
      // added to its query.
      check(ahead.Newer && ahead.Latest == "1.7.0" && ahead.Page == "https://kitsite-cn.example/bmckit/?utm_source=bmckit&utm_medium=app" && ahead.Notes == "修复若干问题"
        && bare.Newer && bare.Page == "https://kitsite.example/bmckit/?utm_source=bmckit&utm_medium=app" && github.Newer && github.Latest == "1.6.1"
        && github.Page.StartsWith("https://github.com/torbelix/BMCKit/releases/tag/v1.6.1?utm_source=bmckit")
        && !same.Newer && same.Problem.Length == 0 && !older.Newer && broken.Problem.Length > 0 && !broken.Newer,
        "GUI update check compares the site's version with this one, in its own or GitHub's format");
      // The page taken from the response only opens if it is an HTTPS page on the publisher's sites.
      check(Updates.PageLink("https://evil.example.com/BMCKit.exe") == "" && Updates.PageLink("http://kitsite-cn.example/bmckit/") == ""
        && Updates.PageLink("http://kitsite.example/bmckit/") == ""
        && Updates.PageLink("https://www.kitsite-cn.example/d?x=1#top") == "https://www.kitsite-cn.example/d?x=1&utm_source=bmckit&utm_medium=app#top"
        && Updates.PageLink("https://www.kitsite.example/d?x=1#top") == "https://www.kitsite.example/d?x=1&utm_source=bmckit&utm_medium=app#top",
        "GUI update check opens only HTTPS pages on the publisher's sites, tagged as coming from BMC Kit");
      // The default endpoint is checked before the code below replaces it.
      check(Updates.Endpoint == "https://kitsite-cn.example/bmckit/latest.json",
        "GUI update check defaults to /bmckit/latest.json on kitsite-cn.example in Chinese");
      // The real endpoint is saved here and restored in the finally block, so later code sees the
      // default again even if a check throws.
      string real = Updates.Endpoint;
      try {
        // The mock server answers with the raw HTTP text in Reply and records each raw request.
        // Only the last request is inspected.
        using (var site = new MockHttpServer()) {
          Updates.Endpoint = "http://127.0.0.1:" + site.Port + "/bmckit/latest.json";
          site.Reply = "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n\r\n{\"version\":\"1.6.2\",\"url\":\"https://kitsite-cn.example/bmckit/\"}";
          // The request must be a GET for the endpoint's path, with a User-Agent that carries the
          // current version.
          var fromSite = Updates.Check("1.6.0", 5000);
          string request = site.Requests.LastOrDefault() ?? "";
          check(fromSite.Newer && fromSite.Latest == "1.6.2" && request.StartsWith("GET /bmckit/latest.json HTTP/1.1") && request.Contains("User-Agent: BMCKit/1.6.0"),
            "GUI update check asks the site once with a GET");
          // Answering with a page is a failure the version check reports, never a claim of currency.
          site.Reply = "HTTP/1.1 404 Not Found\r\nContent-Type: text/html\r\n\r\nmissing";
          // A 404 with an HTML body must produce a Problem that names the status, not a result
          // saying the version is current.
          var notThere = Updates.Check("1.6.0", 5000);
          check(!notThere.Newer && notThere.Problem.Contains("HTTP 404"), "GUI update check reports a missing page instead of claiming the version is current");
        }
        // A plain http endpoint must fail with a Problem that mentions HTTPS.
        Updates.Endpoint = "http://kitsite-cn.example/bmckit/latest.json";
        check(Updates.Check("1.6.0", 1000).Problem.Contains("HTTPS"), "GUI update check leaves the computer only over HTTPS");
      } finally { Updates.Endpoint = real; }
      // The button only offers when something newer is there, and only opens when asked.
      var opened = new System.Collections.Generic.List<string>(); string offered = ""; bool asked = false;
      // The launch and prompt hooks capture what would be opened and shown. The prompt returns
      // true, which stands for the user accepting the offer.
      LaunchOverride = (file, arguments) => opened.Add(file);
      UpdatePromptOverride = (text, offer) => { offered = text; asked = offer; return true; };
      try {
        // CheckForUpdates is awaited synchronously here. asked and offered are not reset between
        // runs, so each later run must overwrite them through the prompt hook.
        UpdateOverride = () => ahead; CheckForUpdates().GetAwaiter().GetResult();
        check(asked && offered.Contains("1.7.0") && offered.Contains("当前 1.6.0") && opened.Count == 1 && opened[0] == ahead.Page && updateButton.Enabled,
          "GUI update button offers the download page of a newer version and opens it only when asked");
        // opened.Count stays at 1, which shows that no second launch happened when there was
        // nothing newer.
        UpdateOverride = () => same; CheckForUpdates().GetAwaiter().GetResult();
        check(!asked && offered.Contains("已是最新版本") && opened.Count == 1, "GUI update button says when this is the latest version");
        UpdateOverride = () => new UpdateInfo { Problem = "无法连接更新网站，电脑可能没有连接外网。" }; CheckForUpdates().GetAwaiter().GetResult();
        check(!asked && offered.StartsWith("无法检查更新") && opened.Count == 1, "GUI update button reports a failed check");
      } finally { UpdateOverride = null; UpdatePromptOverride = null; LaunchOverride = null; }
    }
    /// <summary>
    /// The history window is driven over a prepared records folder. Stale reads, blocking while
    /// listening, deleting selected records and clearing everything are checked in that order, and
    /// the folder is deleted at the end.
    /// </summary>
    private void HistoryChecks(
    Action<bool, string> check, Func<System.Windows.Forms.Control, System.Collections.Generic.IEnumerable<System.Windows.Forms.Control>> all) {
      // The folder is made here, with fixed files, so the check does not need a recording.
      var records = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BMCKit-history-" + System.Guid.NewGuid().ToString("N"));
      // The files make three records (bmc_1 with three files, bmc_2, bmc_3) plus a file in a
      // subfolder. GetFiles counts only the five top-level files.
      System.IO.Directory.CreateDirectory(System.IO.Path.Combine(records, "old"));
      foreach (var file in new[] { "bmc_1.etl", "bmc_1.pcapng", "bmc_1.csv", "bmc_2.etl", "bmc_3.csv", System.IO.Path.Combine("old", "leftover.tmp") })
        System.IO.File.WriteAllText(System.IO.Path.Combine(records, file), "x");
      try {
        // RecordCount 3 shows that files sharing a base name are grouped into one record.
        using (var history = new RecordWindow(records, new System.Collections.Generic.HashSet<string>(), null)) {
          history.Show();
          System.Windows.Forms.Application.DoEvents();
          check(history.RecordCount == 3 && history.ClearButton.Enabled && history.ClearButton.Text == "一键清除所有…"
            && history.DeleteButton.Text == "清空所选记录…" && history.DeleteButton.Left < history.ClearButton.Left
            && history.Records.SelectionMode == System.Windows.Forms.SelectionMode.MultiExtended
            && !all(history).OfType<System.Windows.Forms.Button>().Any(b => !(b is FlatButton))
            && all(history).OfType<RoundPanel>().Count() == 2
            && history.Controls.OfType<System.Windows.Forms.Panel>().Count(p => p.Dock == System.Windows.Forms.DockStyle.Top || p.Dock == System.Windows.Forms.DockStyle.Bottom) == 2,
            "GUI history window uses the user guide's header, cards and footer, with both delete buttons");
          // A TaskCompletionSource keeps the read pending until the check decides how it ends. The
          // lambda captures the variable, so reassigning readIssue below changes the task that
          // later reads return.
          var readIssue = new System.Threading.Tasks.TaskCompletionSource<RecordData>();
          history.ReadOverride = record => readIssue.Task;
          // Selecting and then clearing starts a read and abandons it. The state text is saved
          // right after the clear.
          history.Records.ClearSelected();
          history.Records.SetSelected(0, true);
          history.Records.ClearSelected();
          string cleared = history.StateText;
          // Completing the abandoned read must leave the results empty and the state text
          // unchanged.
          readIssue.SetResult(new RecordData { Columns = new[] { "address" }, Rows = new System.Collections.Generic.List<string[]> { new[] { "stale" } }, Details = "stale" });
          System.Windows.Forms.Application.DoEvents();
          check(history.ResultCount == 0 && history.StateText == cleared, "GUI history discards a delayed read after its selection is cleared");
          readIssue = new System.Threading.Tasks.TaskCompletionSource<RecordData>();
          history.Records.SetSelected(0, true);
          history.Records.ClearSelected();
          string clearedRead = history.StateText;
          // A late failure must be ignored in the same way as a late result.
          readIssue.SetException(new System.IO.IOException("stale history read"));
          System.Windows.Forms.Application.DoEvents();
          check(history.ResultCount == 0 && history.StateText == clearedRead, "GUI history discards a delayed read error after its selection is cleared");
          history.ReadOverride = null;
          history.Records.SetSelected(0, true);
          // CaptureRunning reads the local flag, so setting recording to false later ends the
          // blocked state without replacing the hook.
          bool recording = true; string asked = "";
          history.CaptureRunning = () => recording;
          history.ConfirmOverride = question => { asked = question; return false; };
          // While listening, nothing is cleared or deleted and nothing is asked.
          history.ClearRecords();
          history.DeleteSelected();
          // Blocked means no question was asked, all five files remain, and the state text
          // explains the wait.
          bool blocked = asked.Length == 0 && System.IO.Directory.GetFiles(records).Length == 5 && history.StateText.Contains("停止后");
          recording = false;
          var names = history.Records.Items.Cast<CaptureRecord>().Select(r => r.Name).ToList();
          history.Records.ClearSelected();
          // Indexes come from the items' order, so the two selections pick bmc_2 and bmc_3 by
          // name.
          history.Records.SetSelected(names.IndexOf("bmc_2"), true);
          history.Records.SetSelected(names.IndexOf("bmc_3"), true);
          System.Windows.Forms.Application.DoEvents();
          bool armed = history.DeleteButton.Enabled;
          // With the confirmation refused, the question must give the selected count and no files
          // may be removed.
          history.DeleteSelected();
          bool nothingYet = asked.Contains("所选的 2 条") && System.IO.Directory.GetFiles(records).Length == 5;
          history.ConfirmOverride = question => { asked = question; return true; };
          history.DeleteSelected();
          System.Windows.Forms.Application.DoEvents();
          // Two of the three recordings go at once; the untouched recording and the loose file stay.
          check(armed && blocked && nothingYet && System.IO.Directory.GetFiles(records).Length == 3
            && !System.IO.File.Exists(System.IO.Path.Combine(records, "bmc_2.etl")) && !System.IO.File.Exists(System.IO.Path.Combine(records, "bmc_3.csv"))
            && history.RecordCount == 1 && history.StateText.Contains("已删除所选的 2 条记录"),
            "GUI history deletes several selected records after a confirmation, never while listening");
          // Clearing is asked with the full count of 1. Afterwards the folder must still exist but
          // hold no entries, with the subfolder gone as well.
          asked = ""; history.ClearRecords(); System.Windows.Forms.Application.DoEvents();
          bool fullCount = asked.Contains("全部 1 条");
          check(history.ClearButton.Kind == ButtonKind.Danger && history.DeleteButton.Kind == ButtonKind.Danger
            && fullCount && System.IO.Directory.Exists(records) && System.IO.Directory.GetFileSystemEntries(records).Length == 0
            && history.RecordCount == 0 && !history.ClearButton.Enabled && !history.DeleteButton.Enabled && history.StateText.Contains("已清空"),
            "GUI history clears all records after a confirmation");
        }
      } finally { if (System.IO.Directory.Exists(records)) System.IO.Directory.Delete(records, true); }
    }
    /// <summary>
    /// The window is shrunk to its minimum size to test wrapping of the action row and spacing of
    /// the bottom bar. Sizes and visibility are restored, and then unwrapping is checked at the
    /// normal size.
    /// </summary>
    private void BottomBarChecks(Action<bool, string> check) {
      var bar = new System.Windows.Forms.Control[] { progress, modifiedChip, restore, export, admin, logToggle };
      // The visibility of each bar control and the window size are saved so the finally block can
      // restore them.
      var original = bar.ToDictionary(c => c, c => c.Visible);
      var size = Size;
      try {
        // DoEvents lets the layout run at the new size before positions are read.
        Size = MinimumSize; System.Windows.Forms.Application.DoEvents();
        // At the smallest window the scope note wraps under the start button, without the divider and uncut.
        var actionRow = (TailRow)start.Parent;
        // The second-to-last control of the row is treated as the divider, and it must be hidden
        // while the row is wrapped.
        bool noClip = actionRow.Wrapped && !actionRow.Controls[actionRow.Controls.Count - 2].Visible
          && scopeNote.Left == start.Left && scopeNote.Top >= start.Bottom
          && scopeNote.Right <= actionRow.ClientSize.Width && scopeNote.Bottom <= actionRow.ClientSize.Height;
        check(noClip && actionRow.Bottom <= actionRow.Parent.ClientSize.Height, "GUI scope note moves under the buttons, without the divider and uncut, at the smallest window");
        progress.Visible = false; modifiedChip.Visible = restore.Visible = export.Visible = admin.Visible = logToggle.Visible = true;
        // The parent's layout is forced and the visible bar controls are sorted left to right. The
        // status must end before the first control, adjacent pairs must not overlap, and the last
        // control must fit the parent width.
        Func<bool> noOverlap = () => {
          status.Parent.PerformLayout();
          var controls = bar.Where(c => c.Visible).OrderBy(c => c.Left).ToList();
          return controls.Count > 0 && status.Right <= controls[0].Left
            && controls.Zip(controls.Skip(1), (a, b) => a.Right <= b.Left).All(x => x)
            && controls.Last().Right <= status.Parent.ClientSize.Width;
        };
        // Two arrangements are measured: progress hidden with every other control shown, then
        // progress shown with admin hidden.
        bool started = noOverlap();
        progress.Visible = true; admin.Visible = false;
        check(started && noOverlap(), "GUI bottom bar keeps the CSV export, the restart button and the adapter restore apart at the smallest window");
      } finally {
        // Visibility is restored first, then the size, and DoEvents lets the layout settle before
        // the final check.
        foreach (var c in bar) c.Visible = original[c];
        Size = size;
        System.Windows.Forms.Application.DoEvents();
      }
      // Once the window is wide enough again, the scope note is back on the start row, after the divider.
      var row = (TailRow)start.Parent;
      // The note and the start button must have vertical centers within Theme.S(2) of each other.
      // Halving the heights uses integer division.
      check(!row.Wrapped && row.Controls[row.Controls.Count - 2].Visible
        && Math.Abs(scopeNote.Top + scopeNote.Height / 2 - (start.Top + start.Height / 2)) <= Theme.S(2),
        "GUI scope note returns to the start row, after the divider, once the window is wide enough again");
    }
  }
}
