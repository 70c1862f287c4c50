/*
 * Runs a fixed sequence of checks against the live main window, its dialogs and the reference
 * catalog, and returns one PASS or FAIL line per check in the order the checks ran. Many checks
 * only read control state. Others drive the form: they switch pages, set filter text, select rows,
 * or start capture and probe runs after swapping real effects (elevation, command runs, port
 * probes, launches, prompts) for override delegates. Asynchronous work is posted to the message
 * loop and awaited by pumping events. The sections that change the report, overrides, concurrency
 * or capture path reset them afterwards, so later sections start from the probe page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit {
  public partial class MainForm : Form {
    public string UiSelfTest() {
      var results = new List<string>();
      // The caller evaluates the condition before the call, so a failing check never stops the
      // run. The results keep the order of the calls.
      Action<bool, string> check = (ok, name) => results.Add((ok ? "PASS " : "FAIL ") + name);
      // The delegate is declared as null first so that its own body can call it recursively.
      Func<Control, IEnumerable<Control>> all = null;
      // Yields every descendant depth-first, each child directly before its own descendants, and
      // never the control passed in.
      all = control => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(all(c)));

      // The divider is taken as the second-to-last child of the start button's row, and the scope
      // note must be the last child (index Count - 1). Appending a control to that row changes
      // what these checks inspect.
      var toolRow = start.Parent;
      var divider = toolRow.Controls[toolRow.Controls.Count - 2];
      // The note counts as level with the button when their vertical centres, computed with
      // integer half-heights, differ by at most Theme.S(2).
      check(SelectedFeaturePage == 0 && start.Visible && start.Text == "开始探测 IP"
        && scopeNote.Parent == toolRow && toolRow.Controls.GetChildIndex(scopeNote) == toolRow.Controls.Count - 1
        && divider.Width == 1 && divider.Left > seconds.Parent.Right && scopeNote.Left > divider.Right
        && Math.Abs(scopeNote.Top + scopeNote.Height / 2 - (start.Top + start.Height / 2)) <= Theme.S(2)
        && scopeNote.Visible && scopeNote.Text == "此功能支持不限网段探测；支持任何本地 IP 配置开始" && divider.Visible
        && !((TailRow)toolRow).Wrapped
        && !all(listenPage).OfType<Label>().Any(x => x.Text.Contains("全程只读监听") || x.Text.Contains("插网线"))
        && !runLine.Visible && runLine.Parent == toolRow.Parent,
        "GUI opens on the probe page: one start button, with the scope note at the end of its row, right of the duration and the divider and level with the button; no read-only note and no plug-in hint");
      // The probe page must have exactly two children, both cards, with the grid inside the
      // second. runBar is the only progress line allowed anywhere under the page.
      check(listenPage.Controls.Count == 2 && listenPage.Controls.OfType<Card>().Count() == 2 && grid.Parent == listenPage.Controls[1]
        && !all(listenPage).OfType<SlimProgress>().Any(x => x != runBar),
        "GUI probe page holds only the tool card, with its one progress line, and the address list: no step or result cards");
      check(stop.Text == "停止" && stop.Glyph.Length == 0 && start.Glyph.Length > 0,
        "GUI stop button beside the start button is plain text, without the square icon");
      // The blue tone's background must lean blue (B above R) and be very light, with a brightness
      // above 0.9 on the 0..1 scale.
      var blue = Theme.Back(Tone.Blue);
      check(kindChip.Text == "物理网卡" && kindChip.Tone == Tone.Blue && linkChip.Tone == Tone.Ok && blue.B > blue.R && blue.GetBrightness() > 0.9f,
        "GUI physical adapter chip in the top bar is light blue");
      check(!all(start.Parent).Any(c => c.Text.Contains("管理员")) && admin.Visible == !Backend.IsAdmin()
        && tips.GetToolTip(admin) == "此功能需要管理员权限，\r\n请点击此按钮重启软件。",
        "GUI start row has no rights hint; the restart button at the bottom right explains itself in a two-line hover tip");
      // The minimum size is compared with a scaled 1366 x 728, which leaves room under a 768-pixel
      // screen. The current size must fit the primary screen's working area.
      check(MinimumSize.Width <= Theme.S(1366) && MinimumSize.Height <= Theme.S(728)
        && Width <= Screen.PrimaryScreen.WorkingArea.Width && Height <= Screen.PrimaryScreen.WorkingArea.Height,
        "GUI window fits a 1366 x 768 laptop screen");
      check(pages.Count == 3 && pages[0] == listenPage && pages[2] == defaultsPage && pages[1] == dhcpPage
        && navigation.Count == 3 && navigation[0].Selected && help.Text == "使用说明" && folder.Text == "历史记录",
        "GUI sidebar reaches the probe, reference and DHCP pages, history and help");

      // The icon is painted onto a transparent 96 x 83 canvas and sampled at fixed points. The
      // top-right corner must stay fully transparent, three inner points must match the brand
      // colours exactly, and the 48 x 48 resource icon must be transparent near its top edge.
      bool iconOk;
      using (var canvas = new Bitmap(96, 83))
      using (var graphics = Graphics.FromImage(canvas))
      using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BMCKit.Icon"))
      using (var icon = new Icon(stream, 48, 48))
      using (var small = icon.ToBitmap()) {
        graphics.Clear(Color.Transparent);
        Brand.PaintIcon(graphics, new RectangleF(0f, 0f, 96f, 83f));
        iconOk = canvas.GetPixel(94, 2).A == 0
          && canvas.GetPixel(39, 11).ToArgb() == Brand.DashSlate.ToArgb()
          && canvas.GetPixel(11, 11).ToArgb() == Brand.DashLed.ToArgb()
          && canvas.GetPixel(64, 28).ToArgb() == Brand.DashMint.ToArgb()
          && small.GetPixel(45, 2).A == 0;
      }
      bool headerOk;
      // The header is rendered to a bitmap and searched for any pixel that differs from the
      // sidebar colour. One scan covers the left 28 % and another runs from 35 % to the right
      // edge, each leaving out two columns at the outer edge. For a 200-pixel header the scans
      // cover x 2..55 and x 70..197.
      using (var shot = new Bitmap(brandHeader.Width, brandHeader.Height)) {
        brandHeader.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height));
        bool leftInk = false, rightInk = false;
        // The flag is part of each loop condition, so a scan stops at the first differing pixel.
        for (int x = 2; x < (int)(shot.Width * 0.28f) && !leftInk; x++)
          for (int y = 0; y < shot.Height && !leftInk; y++)
            if (shot.GetPixel(x, y).ToArgb() != Theme.Side.ToArgb()) leftInk = true;
        for (int x = (int)(shot.Width * 0.35f); x < shot.Width - 2 && !rightInk; x++)
          for (int y = 0; y < shot.Height && !rightInk; y++)
            if (shot.GetPixel(x, y).ToArgb() != Theme.Side.ToArgb()) rightInk = true;
        headerOk = leftInk && rightInk;
      }
      check(iconOk && headerOk && brandHeader != null && brandHeader.Visible && brandHeader.Text == "管理口IP工具箱"
        && !brandHeader.Text.Contains(Feedback.AppVersion) && brandHeader.Parent == brandCard.Parent
        && brandText.Text == "© 2026 TorbeLix" && brandText.Visible && siteButton.Text == "访问官网" && siteButton.Visible
        && siteButton.Parent == brandText.Parent && !all(brandText.Parent).Any(c => c.Text.Contains(Brand.Site)),
        "GUI sidebar shows the light-on-dark icon + localized app name without a version number, TorbeLix copyright and site button, without the address");
      int innerWidth = brandCard.ClientSize.Width - brandCard.Padding.Horizontal;
      check(brandText.TextAlign == ContentAlignment.MiddleCenter && !brandText.AutoSize && brandText.Width == innerWidth
        && Math.Abs(brandText.Left - brandCard.Padding.Left) <= 1,
        "GUI sidebar centers the TorbeLix copyright across its area");
      // The three buttons must share one container, be SideButton instances and carry text and a
      // tooltip. They must appear left to right in this order, and their container must end within
      // one pixel of its parent's client bottom.
      var sideButtons = new Control[] { updateButton, languageButton, feedbackButton };
      check(sideButtons.All(b => b.Parent == sideIcons && b is SideButton && tips.GetToolTip(b).Length > 0 && b.Text.Length > 0)
        && sideIcons.Bottom > brandCard.Bottom && sideIcons.Parent == brandCard.Parent && sideIcons.Controls.Count == 3
        && updateButton.Left < languageButton.Left && languageButton.Left < feedbackButton.Left
        && !all(this).Any(c => c.Text.StartsWith("外观"))
        && Math.Abs(sideIcons.Bottom - sideIcons.Parent.ClientSize.Height) <= 1
        && updateButton.Text == "检查更新（当前 1.6.0）",
        "GUI sidebar ends with update, language and feedback icon buttons, each named in a hover tip; there is no appearance choice");
      check(navigation.Select(x => x.Text).SequenceEqual(new[] { "探测 IP 地址", "DHCP 服务器", "默认管理口 IP" }) && navigation[2].Top > navigation[1].Top,
        "GUI sidebar has one probe page, then DHCP, then the factory default IPs");
      // adapters.Parent.Parent is the docked top bar, and its height is compared with Theme.S(62).
      check(adapters is DashedCombo && adapters.Parent.Parent.Dock == DockStyle.Top && adapters.Parent.Parent.Height == Theme.S(62)
        && all(adapters.Parent).OfType<Label>().Any(x => x.Text == "选择网卡")
        && !all(this).OfType<Label>().Any(x => x.Text.Contains("自动设置网卡 IP")),
        "GUI adapter list has a dashed frame in the original top bar, labelled with what to do; no text promises automatic adapter changes");
      check(admin.Parent == logToggle.Parent && admin.Visible == !Backend.IsAdmin()
        && !all(refresh.Parent).OfType<Chip>().Any(c => c.Text.Contains("管理员")) && !restore.Visible && !modifiedChip.Visible,
        "GUI bottom bar holds the restart button and shows the adapter restore only for a changed adapter");
      // The helper groups add their results through the same delegate, so those results appear at
      // this point in the list.
      BottomBarChecks(check);
      PlugPromptChecks(check);
      // Switching to page 1 and back checks that SelectFeaturePage toggles page visibility and
      // navigation selection. The checks that follow assume the probe page is showing again.
      SelectFeaturePage(1);
      check(dhcpPage.Visible && !listenPage.Visible && navigation[1].Selected && !navigation[0].Selected && !all(dhcpPage).OfType<CheckBox>().Any(),
        "GUI sidebar switches pages; the DHCP page has no automatic-start box");
      SelectFeaturePage(0);
      check(adapters.SelectedIndex == 0 && adapters.SelectedItem.ToString().Contains("USB Ethernet") && adapters.Text.Length > 0,
        "GUI selected adapter object and display text");
      // Each grid row carries its Finding in Tag. The report must hold a local entry while no row
      // shows one, so local entries are filtered out of the grid rather than missing from the
      // data.
      check(grid.Rows.Count > 0 && report.Entries.Values.Any(x => x.Local)
        && grid.Rows.Cast<DataGridViewRow>().All(x => !((Finding)x.Tag).Local)
        && !all(listenPage).OfType<CheckBox>().Any(),
        "GUI never lists the laptop's own entries, and offers no box to show them");
      check(!all(listenPage).OfType<Button>().Any(b => b.Text.Contains("导入"))
        && !all(listenPage).OfType<FieldBox>().Any(f => f.Controls[0] is TextBox) && export.Parent != null,
        "GUI listening page has neither capture import nor a MAC filter");
      check(!all(listenPage).OfType<Button>().Any(b => b.Text.Contains("手动探测") || b.Text.Contains("导出") || b.Text.Contains("IPv6"))
        && seconds.Parent.Parent == start.Parent && export.Parent == admin.Parent && export.Text == "导出 CSV" && export.Visible && seconds.Value == 60,
        "GUI probe tools fit in one row, without the manual address probe or an IPv6 button (the IPv6 assist runs by itself), listening 60 s by default; the CSV export sits in the bottom bar");

      // The current report is kept so it can be restored after a one-entry report is shown. It
      // must hold a link-local entry that the grid does not list.
      var savedReport = report;
      check(savedReport.Entries.Values.Any(f => f.Ip == "fe80::1234")
        && !grid.Rows.Cast<DataGridViewRow>().Any(x => ((Finding)x.Tag).Ip.Contains(":")),
        "GUI lists no IPv6 address for a device that uses an IPv4");
      // The replacement report treats the ...:01 MAC as local and holds only an IPv6 link-local
      // entry for ...:02, so that address has no IPv4 row to hide behind.
      report = new Report(new HashSet<string> { "02:00:00:00:00:01" });
      report.Add("02:00:00:00:00:02", "fe80::1234", "未见标签", "IPv6 源地址（链路本地；访问需网卡作用域）", "源地址已观测", "", null);
      ShowReport();
      // The row is selected in code and SelectionChanged is called directly, so the menu items and
      // selection bar are updated before they are read.
      var row = grid.Rows.Cast<DataGridViewRow>().First(x => ((Finding)x.Tag).Ip == "fe80::1234");
      grid.ClearSelection();
      row.Selected = true;
      SelectionChanged();
      check(copy.Enabled && browser.Enabled && sshItem.Enabled && !configure.Enabled && !clearSubnet.Enabled,
        "GUI IPv6 link-local of a device without IPv4 is listed, with copy, web and SSH; IPv4 configuration disabled");
      check(selOpen.Enabled && selSsh.Enabled && selCopy.Enabled && !selConfigure.Enabled && !selClear.Enabled && selectionLabel.Text.Contains("fe80::1234"),
        "GUI selection bar mirrors the address menu for IPv6");
      check(!telnetItem.Available && !selTelnet.Visible && sshItem.Available && selSsh.Visible
        && !all(listenPage).OfType<Button>().Any(b => b.Text == "HTTP"),
        "GUI one web button replaces HTTPS / HTTP; Telnet stays hidden until port 23 is found open");
      // Restoring and reshowing the saved report rebuilds the grid from the original rows; the
      // IPv4 row is then selected the same way.
      report = savedReport;
      ShowReport();
      row = grid.Rows.Cast<DataGridViewRow>().First(x => ((Finding)x.Tag).Ip == "172.23.8.66");
      grid.ClearSelection();
      row.Selected = true;
      SelectionChanged();
      check(copy.Enabled && browser.Enabled, "GUI IPv4 address actions");
      check(selOpen.Enabled && selConfigure.Enabled && selClear.Enabled && selCopy.Enabled, "GUI selection bar offers IPv4 actions without right-clicking");
      // The grid's context menu must hold exactly nine items, and the forwarding, terminal and
      // brand-default entries must belong to it.
      check(configure.Enabled && clearSubnet.Enabled && grid.ContextMenuStrip == addressMenu && addressMenu.Items.Count == 9
        && forwardItem.Owner == addressMenu && sshItem.Owner == addressMenu && telnetItem.Owner == addressMenu
        && brandDefaults.Owner == addressMenu && brandDefaults.Enabled,
        "GUI IPv4 context menu includes SSH, Telnet, the brand's default account, the forwarding fallback, configure and clear subnet");
      check(copy.Owner == addressMenu && browser.Owner == addressMenu && configure.Owner == addressMenu
        && copy.Text == "复制 IP" && selCopy.Text == "复制 IP"
        && !all(listenPage).OfType<Button>().Any(b => b.Text.Contains("识别"))
        && !addressMenu.Items.Cast<ToolStripItem>().Any(x => x.Text.Contains("识别")),
        "GUI list copies the IP from \"复制 IP\"; identification runs by itself, with no button or menu item");
      // Column 4 is the identification column; later checks read identification text from
      // Cells[4].
      check(grid.Columns.Count == 10 && grid.Columns[4].HeaderText == "识别线索" && grid.Columns[3].HeaderText == "可信程度",
        "GUI result list has an identification column next to confidence");
      check(dhcpStart.Text == "启动 DHCP 服务器…" && start.Parent != dhcpStart.Parent && restore.Parent != dhcpStart.Parent,
        "GUI DHCP controls separated from listening tools");
      check(!progress.Visible, "GUI idle progress is hidden");

      // Page 2 is the reference page. items turns a combo box's entries into their display
      // strings.
      SelectFeaturePage(2);
      Func<ComboBox, List<string>> items = box => box.Items.Cast<object>().Select(x => x.ToString()).ToList();
      // The kind list is an all-kinds entry with the catalog total, followed by three kinds, each
      // with its own count in full-width brackets. The brand list starts with its own total and
      // puts three named brands first. A 40-profile catalog, for example, gives a first entry
      // ending in （40）.
      check(defaultKind != null && defaultKind.DropDownStyle == ComboBoxStyle.DropDownList && defaultBrand != null
        && defaultBrand.Parent == defaultKind.Parent && defaultBrand.Left > defaultKind.Right && defaultSearch.Parent.Left > defaultBrand.Right
        && items(defaultKind).SequenceEqual(new[] { "全部类别（" + DefaultProfiles.All.Count + "）" }
          .Concat(new[] { "服务器", "存储", "存储网络" }.Select(k => k + "（" + DefaultProfiles.All.Count(p => p.Kind == k) + "）")))
        && items(defaultBrand)[0] == "全部品牌（" + DefaultProfiles.All.Count + "）"
        && items(defaultBrand).Skip(1).Take(3).SequenceEqual(new[] { "Huawei", "xFusion", "H3C" }
          .Select(b => b + "（" + DefaultProfiles.All.Count(p => DefaultProfiles.Brand(p) == b) + "）"))
        && !all(defaultsPage).OfType<Segmented>().Any(),
        "GUI reference page filters by kind and by brand in two drop-down lists, mainstream brands first");
      // countOf counts the profiles matching both a kind and the brand that DefaultProfiles.Brand
      // derives for each profile.
      Func<string, string, int> countOf = (kind, brand) => DefaultProfiles.All.Count(p => p.Kind == kind && DefaultProfiles.Brand(p) == brand);
      // Index 2 is the second kind, because index 0 is the all-kinds entry. The grid and the brand
      // list must refilter as soon as the index is set.
      defaultKind.SelectedIndex = 2;
      check(defaultsGrid.Rows.Count == DefaultProfiles.All.Count(p => p.Kind == "存储")
        && defaultsGrid.Rows.Cast<DataGridViewRow>().All(r => ((DefaultProfile)r.Tag).Kind == "存储"),
        "GUI storage reference filter");
      check(items(defaultBrand)[0] == "全部品牌（" + DefaultProfiles.All.Count(p => p.Kind == "存储") + "）"
        && !items(defaultBrand).Any(x => x.StartsWith("Lenovo"))
        && items(defaultBrand).Contains("Dell（" + countOf("存储", "Dell") + "）")
        && items(defaultBrand).Contains("同有（1）"),
        "GUI brand list follows the chosen kind");
      // The brand is found by its exact label, count included, so a count that differs between the
      // list and the catalog yields index -1.
      defaultBrand.SelectedIndex = items(defaultBrand).IndexOf("Dell（" + countOf("存储", "Dell") + "）");
      check(defaultsGrid.Rows.Count == countOf("存储", "Dell")
        && defaultsGrid.Rows.Cast<DataGridViewRow>().All(r => ((DefaultProfile)r.Tag).Kind == "存储" && ((DefaultProfile)r.Tag).Model.StartsWith("Dell ")),
        "GUI brand filter combines with the kind filter");
      // Changing the kind must keep the chosen brand when that brand exists under the new kind;
      // its label then carries the new kind's count.
      defaultKind.SelectedIndex = 1;
      check(items(defaultBrand)[defaultBrand.SelectedIndex] == "Dell（" + countOf("服务器", "Dell") + "）"
        && defaultsGrid.Rows.Count == countOf("服务器", "Dell")
        && defaultsGrid.Rows.Cast<DataGridViewRow>().All(r => ((DefaultProfile)r.Tag).Kind == "服务器"),
        "GUI brand choice stays when the kind changes and the brand is still listed");
      // The brand is reset to all before searching, so the search alone narrows the storage rows
      // to one model, whose details must show its mask.
      defaultKind.SelectedIndex = 2;
      defaultBrand.SelectedIndex = 0;
      defaultSearch.Text = "OceanStor V7";
      check(defaultsGrid.Rows.Count == 1 && defaultDetail.Text.Contains("255.255.0.0"), "GUI reference search and mask details");
      check(defaultsGrid.Columns.Count == 5 && defaultsGrid.Columns.Cast<DataGridViewColumn>().All(c => c.HeaderText != "资料依据")
        && defaultDetail.Text.Contains("资料依据") && !defaultDetail.Text.Contains("核对日期"),
        "GUI reference table shows provenance in the details only, without the check date");
      // probeArea is the grandparent of the scan button. It must sit above the reference grid,
      // with the direct-link checkbox below the scan buttons' row.
      var probeArea = scanSelected.Parent.Parent;
      check(probeArea.Top < defaultsGrid.Parent.Top && directLink.Parent == probeArea && directLink.Top > scanSelected.Parent.Bottom
        && directLink.Text.StartsWith("此功能只允许在当前网口直连管理口时使用")
        && !all(defaultsPage).OfType<TextBlock>().Any(x => x.Text.StartsWith("默认值按机型")),
        "GUI reference page puts the probe area above the list, its confirmation under the probe buttons");
      check(!all(defaultsPage).OfType<TextBlock>().Any(x => x.Text.StartsWith("就绪")) && scanState.Visible == (scanState.Text.Length > 0),
        "GUI reference probe area shows no ready message; its state line appears only with a probe result");
      // A search that matches nothing leaves the grid empty, and bulk probing must be disabled.
      defaultSearch.Text = "no-such-model";
      check(defaultsGrid.Rows.Count == 0 && !scanAll.Enabled, "GUI empty catalog search disables probing");
      defaultSearch.Text = "";
      // With the kind and search cleared, ShowDefaultsFor on a device whose report entry has no
      // identity must leave the brand filter key empty and the search blank.
      defaultKind.SelectedIndex = 0;
      ShowDefaultsFor(new Finding { Mac = "02:00:00:00:00:02", Ip = "192.168.0.120" });
      bool clearedFirst = FilterKey(defaultBrand) == "" && defaultSearch.Text == "";
      // Adding an identity line to the report entry with this MAC gives ShowDefaultsFor a brand.
      // The second call must open page 2 with the kind cleared, the brand set and every profile of
      // that brand listed.
      report.Entries.Values.First(f => f.Mac == "02:00:00:00:00:02").Identity.Add("Redfish：Dell Integrated Dell Remote Access Controller（Redfish 1.17.0）");
      ShowDefaultsFor(new Finding { Mac = "02:00:00:00:00:02", Ip = "192.168.0.120" });
      check(clearedFirst && SelectedFeaturePage == 2 && FilterKey(defaultKind) == "" && FilterKey(defaultBrand) == "Dell" && defaultSearch.Text == ""
        && defaultsGrid.Rows.Count == DefaultProfiles.All.Count(p => DefaultProfiles.Brand(p) == "Dell"),
        "GUI \"查此品牌的默认账号\" opens the reference page on the device's brand");
      // Removing the identity again keeps later checks from seeing a brand on this entry.
      report.Entries.Values.First(f => f.Mac == "02:00:00:00:00:02").Identity.Clear();
      defaultBrand.SelectedIndex = 0;
      ReferenceOrderChecks(check);
      defaultSearch.Text = "第三方参考";
      check(defaultsGrid.Rows.Count > 0 && defaultsGrid.Rows.Cast<DataGridViewRow>().All(r => ((DefaultProfile)r.Tag).Evidence == "第三方参考")
        && defaultDetail.Text.Contains("资料依据"),
        "GUI distinguishes third-party references and displays provenance");
      // The first profile without official sources is searched for and its row selected. First
      // throws if the catalog has no such profile.
      var unofficial = DefaultProfiles.All.First(p => DefaultProfiles.OfficialSources(p).Count == 0);
      defaultSearch.Text = unofficial.Model;
      defaultsGrid.ClearSelection();
      defaultsGrid.Rows.Cast<DataGridViewRow>().First(r => r.Tag == unofficial).Selected = true;
      check(!officialButton.Enabled && officialButton.Text == "查看官方说明" && !defaultDetail.Text.Contains("http") && !defaultDetail.Text.Contains("来源资料"),
        "GUI reference row without vendor documentation offers no source link");
      defaultSearch.Text = "iDRAC9";
      var profile = (DefaultProfile)defaultsGrid.Rows[0].Tag;
      // Every source of the first row must parse as a Uri whose host ends with the vendor domain;
      // a malformed URL throws here instead of failing the check.
      check(officialButton.Enabled && DefaultProfiles.OfficialSources(profile).Count > 0
        && DefaultProfiles.OfficialSources(profile).All(u => new Uri(u).Host.EndsWith("dell.com"))
        && !defaultDetail.Text.Contains("http"),
        "GUI reference row with vendor documentation opens only the vendor's pages");
      // Rule over the whole catalog: every profile whose evidence starts with the official marker
      // has at least one source, and every source uses https and avoids the listed mirror hosts.
      check(DefaultProfiles.All.Where(p => p.Evidence.StartsWith("官方")).All(p => DefaultProfiles.OfficialSources(p).Count > 0)
        && !DefaultProfiles.All.SelectMany(p => DefaultProfiles.OfficialSources(p)).Any(u => !u.StartsWith("https://") || u.Contains("csdn.net")
          || u.Contains("cnblogs.com") || u.Contains("manualslib.com") || u.Contains("51cto.com")),
        "GUI official documentation list covers every official reference and no blog or manual mirror");
      // Even with direct link acknowledged, this single match cannot be probed, and its details
      // must say it is left out of automatic probing.
      defaultSearch.Text = "SR658H";
      directLink.Checked = true;
      check(defaultsGrid.Rows.Count == 1 && !scanSelected.Enabled && !scanAll.Enabled && defaultDetail.Text.Contains("不加入自动探测"),
        "GUI uncertain-address reference remains searchable without automatic probing");
      directLink.Checked = false;
      defaultSearch.Text = "";
      check(!scanAll.Enabled, "GUI bulk probing requires direct-link acknowledgement");

      // The guide is shown modeless, and DoEvents lets it create and lay out its controls before
      // its text and scroll position are read; using disposes it afterwards.
      using (var guide = new QuickGuideDialog()) {
        guide.Show();
        Application.DoEvents();
        var content = guide.Content;
        check(content.ReadOnly && content.WordWrap && content.ScrollBars == RichTextBoxScrollBars.Vertical
          && content.Text.StartsWith("管理口IP工具箱 1.6.0 使用说明") && content.Text.Contains("开始探测 IP") && !content.Text.Contains("一键探测")
          && content.Text.Contains("DHCP 服务器") && !content.Text.Contains("跟随 Windows 的应用模式")
          && content.Text.TrimEnd().EndsWith("可保存当前地址列表。"),
          "GUI complete embedded text help is readable without sidecar files");
        // The help must stay within 60 lines. The pattern rejects the technical terms and any
        // slash followed by a one- or two-digit word, so masks must appear in dotted form.
        check(content.Lines.Length <= 60 && !Regex.IsMatch(content.Text, "ARP|报文|OUI|PktMon|抓包|Redfish|RMCP|DISCOVER|OFFER|ACK|组播|/\\d{1,2}\\b"),
          "GUI help is short operating steps, without the techniques behind them and with masks written out");
        // The index of the newline before the heading, plus one, is the heading's first character,
        // and GetLineFromCharIndex turns it into a line. After ShowSection(5) the first visible
        // line must be within one line of it.
        int sectionLine = content.GetLineFromCharIndex(content.Text.IndexOf("\n六、", StringComparison.Ordinal) + 1);
        guide.ShowSection(5);
        Application.DoEvents();
        check(guide.SectionCount == 7 && guide.SelectedSection == 5 && Math.Abs(guide.FirstVisibleLine - sectionLine) <= 1,
          "GUI help contents list the seven chapters and jump to one");
        // A hit must select exactly the searched text and set a status; a miss must return false
        // and change the status.
        check(guide.FindNext("DHCP 服务器", false) && content.SelectedText == "DHCP 服务器" && guide.FindStatus.StartsWith("第 ")
          && !guide.FindNext("no-such-text", false) && guide.FindStatus == "未找到",
          "GUI help search selects the next match and reports a miss");
        check(guide.BrandLink.Text == "© 2026 TorbeLix · " + Brand.Site && (string)guide.BrandLink.Links[0].LinkData == Brand.Url
          && Brand.Url == "https://kitsite-cn.example/?utm_source=bmckit&utm_medium=app"
          && content.Text.Contains("© 2026 TorbeLix · https://kitsite-cn.example"),
          "GUI help shows the TorbeLix copyright and Chinese site link");
      }
      HomeChecks(check);

      // A backup with an applied address and a DHCP origin describes the new address and mask plus
      // the earlier DHCP setting. An alias backup with one added address names only that address.
      var changed = new NetworkBackup { AppliedIp = "192.168.70.1", AppliedMask = "255.255.255.0", Dhcp = true };
      var alias = new NetworkBackup { AliasMode = true };
      alias.Added.Add(new SavedAddress { Ip = "192.168.0.254", Mask = "255.255.255.0" });
      check(DescribeChange(changed) == "IPv4 改为 192.168.70.1 / 255.255.255.0，原为自动获取（DHCP）" && DescribeChange(alias) == "新增临时 IP 192.168.0.254",
        "GUI exit prompt describes what was changed on each adapter");
      // An alias backup with a removed address names that address and its mask.
      var cleared = new NetworkBackup { AliasMode = true };
      cleared.Removed.Add(new SavedAddress { Ip = "10.9.8.7", Mask = "255.255.255.0" });
      check(DescribeChange(cleared) == "已清除原有 IP 10.9.8.7 / 255.255.255.0", "GUI exit prompt names the addresses a clear removed");
      // The dialog gets one adapter line. Yes, No and Cancel map to restore, keep and cancel, and
      // Enter restores while Escape cancels through AcceptButton and CancelButton.
      using (var restoreDialog = new RestoreDialog(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("以太网 2", DescribeChange(alias)) })) {
        check(restoreDialog.RestoreButton.DialogResult == DialogResult.Yes && restoreDialog.KeepButton.DialogResult == DialogResult.No
          && restoreDialog.CancelChoice.DialogResult == DialogResult.Cancel && restoreDialog.AcceptButton == restoreDialog.RestoreButton
          && restoreDialog.CancelButton == restoreDialog.CancelChoice && restoreDialog.Adapters.Count == 1,
          "GUI exit prompt offers restore, keep or cancel, restoring by default");
      }

      SelectFeaturePage(0);
      // The overrides make the app see a normal user, record elevation requests instead of
      // restarting, and answer the admin prompt without showing it.
      AdminOverride = () => false;
      int elevationCount = 0;
      bool resumed = false;
      ElevationOverride = resume => { elevationCount++; resumed = resume; };
      AdminPromptOverride = operation => DialogResult.Cancel;
      BeginCapture().GetAwaiter().GetResult();
      // Cancelling must neither elevate nor leave a capture owned by the backend.
      check(elevationCount == 0 && !backend.OwnsCapture, "GUI cancelled admin prompt does not elevate or capture");
      AdminPromptOverride = operation => DialogResult.OK;
      BeginCapture().GetAwaiter().GetResult();
      // Accepting must request exactly one elevation with resume set and resume-listen arguments.
      check(elevationCount == 1 && resumed && !backend.OwnsCapture && ElevationArguments.StartsWith("--resume-listen "),
        "GUI admin restart option requests elevation with capture resume");
      string asked = "";
      // StartProbe passes its operation name to the prompt. The elevation count is cumulative, so
      // 2 means this call added one, and the arguments must end with the 60-second duration.
      AdminPromptOverride = operation => { asked = operation; return DialogResult.OK; };
      StartProbe(false).GetAwaiter().GetResult();
      check(elevationCount == 2 && asked == "开始探测 IP" && ElevationArguments.StartsWith("--resume-listen ") && ElevationArguments.EndsWith(" 60")
        && !backend.OwnsCapture && directPlan == null && plugPrompt == null,
        "GUI probe start as a normal user asks to restart as administrator, then restarts elevated and resumes the probe; no plug-in prompt before that");
      // Clearing the overrides restores real admin detection, prompts and elevation for the rest
      // of the run.
      AdminOverride = null;
      AdminPromptOverride = null;
      ElevationOverride = null;
      check(!stop.Enabled && start.Enabled, "GUI no stop without capture");

      // Posts run to the form's message queue with BeginInvoke and pumps DoEvents until the posted
      // delegate has run and produced its Task, which is returned unfinished. Callers then pump
      // until IsCompleted instead of blocking, because blocking the UI thread would stall
      // continuations that need the loop.
      Func<Func<Task>, Task> fromLoop = run => {
        Task started = null;
        BeginInvoke(new Action(() => started = run()));
        while (started == null) {
          Application.DoEvents();
          Thread.Sleep(1);
        }
        return started;
      };
      // offThread is set whenever a watched event fires on a thread other than the one running
      // these checks. It is never reset, so one off-thread event fails every later check that
      // includes it.
      int uiThread = Thread.CurrentThread.ManagedThreadId;
      bool offThread = false;
      EventHandler watchThread = (sender, args) => { if (Thread.CurrentThread.ManagedThreadId != uiThread) offThread = true; };

      // A new folder named with a GUID in N format keeps this run's fake capture files apart from
      // any other run.
      string tempDir = Path.Combine(Path.GetTempPath(), "BMCKit-ui-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(tempDir);
      // capturePath is saved here and restored through the message loop just before returning.
      string originalCapture = capturePath;
      string fakeEtl = Path.Combine(tempDir, "capture.etl");
      // Every backend command succeeds with no output. A command that mentions .csv also creates
      // an empty CSV beside the fake trace, which the final check of this section looks for.
      backend.RunOverride = command => {
        if (command.Contains(".csv")) File.WriteAllText(Path.ChangeExtension(fakeEtl, ".csv"), "");
        return new CommandResult { Code = 0, Output = "" };
      };
      try {
        backend.Start((AdapterInfo)adapters.SelectedItem, fakeEtl);
        captureLocals = new HashSet<string> { "02:00:00:00:00:01" };
        timer.Start();
        ControlsState();
        // Progress must be hidden on the probe page and visible on the DHCP page, then hidden
        // again after switching back.
        bool progressOnProbe = progress.Visible;
        SelectFeaturePage(1);
        bool progressOnDhcp = progress.Visible;
        SelectFeaturePage(0);
        check(!progressOnProbe && progressOnDhcp && !progress.Visible && stop.Enabled,
          "GUI listening shows its progress in the bottom bar only on the other pages");
        // The run state is built by hand: an empty report and grid, a live capture fed from the
        // local MAC set, a fixed identification result, a direct-link plan and a wired 60-second
        // run. ControlsState then lays out the progress line.
        report = null;
        grid.Rows.Clear();
        liveCapture = new LiveCapture(17, captureLocals);
        IdentifyOverride = (adapter, ip, token) => new List<string> { "Redfish：Demo BMC（Redfish 1.0.0）" };
        directPlan = new DirectLinkPlan();
        homeRun = new HomeRun { AdapterId = ((AdapterInfo)adapters.SelectedItem).Id, Duration = 60, Wired = true };
        duration = 60;
        runClock = new RunClock(60);
        SelectFeaturePage(0);
        ControlsState();
        var toolCard = start.Parent.Parent;
        check(runLine.Visible && runBar.Visible && runTime.Visible && !missDefaults.Visible
          && toolCard.Controls.GetChildIndex(runLine) == toolCard.Controls.GetChildIndex(start.Parent) + 1
          && runLine.Top > start.Parent.Bottom && toolCard.Bottom < grid.Parent.Top
          && listenPage.Controls.Cast<Control>().Count(c => c.Visible) == 2 && stop.Enabled,
          "GUI probe run shows one progress line under the start button, in the tool card, with no step or result cards");
        // Before the link is up the clock reads zero of one minute, because 60 s is formatted as
        // 1:00.
        check(runTime.Text == "0:00 / 1:00" && runState.Text == "等待网线接通，接通后计时 60 秒",
          "GUI probe run does not count down before the link is up");
        // A canned frame is delivered to the live capture and drained on this thread, so the grid
        // updates while the backend still owns the capture.
        KitTests.Deliver(liveCapture, KitTests.FramePayload());
        DrainLiveCapture();
        check(backend.OwnsCapture && grid.Rows.Cast<DataGridViewRow>().Any(r => ((Finding)r.Tag).Ip == "172.23.8.66"),
          "GUI live event updates IP list before capture stops");
        check(runLine.Visible && addressFound && ((Finding)grid.Rows[0].Tag).Ip == "172.23.8.66" && grid.Rows[0].Selected
          && Selected().Ip == "172.23.8.66" && runState.Text == "已找到设备地址 172.23.8.66，仍在监听"
          && selectionLabel.Text.Contains("172.23.8.66") && selOpen.Enabled,
          "GUI probe page selects the found address at the top of the list while the run keeps listening");
        // QueueIdentify is called from the loop, and IdentifyIdle is returned as the task to wait
        // on.
        var identify = fromLoop(() => {
          QueueIdentify((AdapterInfo)adapters.SelectedItem, Selected().Mac, Selected().Ip);
          return IdentifyIdle;
        });
        while (!identify.IsCompleted) {
          Application.DoEvents();
          Thread.Sleep(10);
        }
        check(((string)grid.Rows[0].Cells[4].Value).Contains("Demo BMC") && Selected().Ip == "172.23.8.66",
          "GUI read-only identification of the found address shows in its row, which stays selected");

        // Launches are recorded as the file, a space and the arguments rather than started. The
        // port override returns whatever ports holds when it is called, and the lambda captures
        // the variable, so reassigning ports later changes the open ports seen by the calls that
        // follow.
        var launched = new List<string>();
        var ports = new HashSet<int> { 443, 80, 22, 23 };
        bool askedUser = false;
        PortProbeOverride = (adapter, ip) => ports;
        ReachOverride = ip => true;
        BlockerOverride = (peer, port) => "";
        LaunchOverride = (file, arguments) => launched.Add(file + " " + arguments);
        // An empty first entry means no terminal client, which leaves ssh.exe or telnet.exe run
        // through cmd.exe as the checks below expect.
        ToolsOverride = () => new[] { "", "C:\\Windows\\System32\\OpenSSH\\ssh.exe", "C:\\Windows\\System32\\telnet.exe", "C:\\Windows\\System32\\cmd.exe" };
        LoginOverride = ip => { askedUser = true; return "USERID"; };
        // Starts an async action on the loop, pumps until it finishes, and rethrows any fault
        // through GetResult. The returned true is not used.
        Func<Func<Task>, bool> runOnLoop = run => {
          var task = fromLoop(run);
          while (!task.IsCompleted) {
            Application.DoEvents();
            Thread.Sleep(10);
          }
          task.GetAwaiter().GetResult();
          return true;
        };
        // UpdateHome must run the port check for the found address once and store it in openPorts
        // under a MAC|IP key.
        UpdateHome();
        check(openPorts.ContainsKey("02:00:00:00:00:02|172.23.8.66") && selOpen.Enabled && selSsh.Visible && selTelnet.Visible
          && sshItem.Available && telnetItem.Available && !all(listenPage).OfType<Button>().Any(b => b.Text.Contains("HTTP")),
          "GUI checks the found address's ports once; its row offers one web button, SSH and Telnet");
        // The protected OnCellDoubleClick is invoked by reflection for cell (0,0) from a posted
        // message. The loop then waits up to 1000 x 10 ms for a launch. With 443 open the HTTPS
        // URL is launched with empty arguments, hence the trailing space.
        BeginInvoke(new Action(() => typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
          .Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, 0) })));
        for (int wait = 0; wait < 1000 && launched.Count == 0; wait++) {
          Application.DoEvents();
          Thread.Sleep(10);
        }
        check(launched.Count == 1 && launched[0] == "https://172.23.8.66/ " && log.Text.Contains("已用浏览器直接打开 https://172.23.8.66/"),
          "GUI double-clicking the found row opens the device's own HTTPS address instead of a loopback forwarder");
        // With only port 80 open the web action falls back to HTTP, and both terminal options
        // hide.
        ports = new HashSet<int> { 80 };
        runOnLoop(() => OpenWeb(Selected(), false));
        check(launched.Count == 2 && launched[1] == "http://172.23.8.66/ " && !selSsh.Visible && !selTelnet.Visible && !sshItem.Available,
          "GUI web button uses HTTP when only port 80 answers; SSH and Telnet hide when their ports are closed");
        // Without a terminal client, SSH runs through cmd.exe with port 22 and the user name from
        // LoginOverride. The || pause keeps the window open only when ssh fails.
        ports = new HashSet<int> { 443, 22, 23 };
        runOnLoop(() => OpenTerminal(Selected(), false));
        check(askedUser && launched.Count == 3
          && launched[2].StartsWith("C:\\Windows\\System32\\cmd.exe /s /c \"\"C:\\Windows\\System32\\OpenSSH\\ssh.exe\" ")
          && launched[2].EndsWith(" -p 22 -l USERID 172.23.8.66 || pause\""),
          "GUI SSH without PuTTY asks for the user name and runs Windows ssh.exe against the device address");
        runOnLoop(() => OpenTerminal(Selected(), true));
        // Telnet uses & pause, so cmd.exe pauses after telnet.exe whatever its result.
        check(launched.Count == 4 && launched[3] == "C:\\Windows\\System32\\cmd.exe /s /c \"\"C:\\Windows\\System32\\telnet.exe\" 172.23.8.66 23 & pause\"",
          "GUI Telnet without PuTTY runs Windows telnet.exe and keeps its window open");
        // With a client path first and the other paths empty, both protocols launch that client
        // with its protocol switch and -P port, and no user name is asked.
        ToolsOverride = () => new[] { "C:\\Program Files\\PuTTY\\putty.exe", "", "", "C:\\Windows\\System32\\cmd.exe" };
        askedUser = false;
        runOnLoop(() => OpenTerminal(Selected(), false));
        runOnLoop(() => OpenTerminal(Selected(), true));
        check(!askedUser && launched.Count == 6 && launched[4] == "C:\\Program Files\\PuTTY\\putty.exe -ssh 172.23.8.66 -P 22"
          && launched[5] == "C:\\Program Files\\PuTTY\\putty.exe -telnet 172.23.8.66 -P 23",
          "GUI prefers an installed PuTTY for SSH and Telnet, which asks for the user name itself");

        var prompts = new List<string>();
        string local = "";
        string maskShown = "";
        // With the address unreachable and admin rights granted, opening it leads to the
        // same-subnet prompt. The override records the title, every label and checkbox text, and
        // the proposed local IP and mask, then cancels.
        ReachOverride = ip => false;
        AdminOverride = () => true;
        AddressPromptOverride = dialog => {
          prompts.Add(dialog.Text + "\r\n" + string.Join("\r\n", all(dialog).Where(c => c is Label || c is CheckBox).Select(c => c.Text)));
          local = dialog.LocalIp;
          maskShown = dialog.Mask;
          return DialogResult.Cancel;
        };
        runOnLoop(() => OpenWeb(Selected(), false));
        runOnLoop(() => OpenTerminal(Selected(), false));
        // The proposal must keep the device's first three octets with host .200 and mask
        // 255.255.255.0. Cancelling must leave launches at six, log that nothing changed and leave
        // no backup for the adapter.
        check(prompts.Count == 2 && launched.Count == 6 && prompts[0].StartsWith("当前网卡配置同网段 IP")
          && prompts[0].Contains("要打开 172.23.8.66 的网页，本机网卡需要一个同网段 IP。") && prompts[1].Contains("要用 SSH 连接 172.23.8.66")
          && prompts[0].Contains("可能与局域网设备冲突") && prompts[0].Contains("我确认该网卡仅直连 BMC")
          && local == "172.23.8.200" && maskShown == "255.255.255.0"
          && log.Text.Contains("未添加同网段 IP，网卡未修改，也没有打开。") && !network.HasBackup((AdapterInfo)adapters.SelectedItem),
          "GUI opening an IPv4 outside the adapter's subnets first offers a same-subnet IP (.200 prefilled, LAN conflict warned); cancelling opens nothing and leaves the adapter alone");
        prompts.Clear();
        // A link-local IPv6 target skips the prompt and raises the launch count to seven.
        runOnLoop(() => OpenWeb(new Finding { Mac = "02:00:00:00:00:02", Ip = "fe80::1234" }, false));
        check(prompts.Count == 0 && launched.Count == 7, "GUI opens an IPv6 link-local address without asking for a same-subnet IP");
        ReachOverride = ip => true;
        AdminOverride = null;
        AddressPromptOverride = null;
        // While listening, ticking direct link must enable bulk probing, with stop enabled and
        // start disabled.
        directLink.Checked = true;
        check(scanAll.Enabled && stop.Enabled && !start.Enabled, "GUI default probing stays available while listening");
        directLink.Checked = false;

        // rowsWatch flags grid rows added from another thread while the capture stops.
        DataGridViewRowsAddedEventHandler rowsWatch = (sender, args) => { if (Thread.CurrentThread.ManagedThreadId != uiThread) offThread = true; };
        grid.RowsAdded += rowsWatch;
        var stopping = fromLoop(EndCapture);
        // This check runs right after EndCapture has been posted and before it is pumped to
        // completion, so hiding progress and stopping the timer must happen before its first await
        // yields.
        check(!progress.Visible && !timer.Enabled, "GUI manual stop immediately hides progress before conversion finishes");
        while (!stopping.IsCompleted) {
          Application.DoEvents();
          Thread.Sleep(10);
        }
        stopping.GetAwaiter().GetResult();
        grid.RowsAdded -= rowsWatch;
        check(!progress.Visible && !backend.OwnsCapture && start.Enabled && !offThread,
          "GUI stop completion keeps progress hidden, restores start and updates results on the UI thread");
        // After stopping, the run must be finished with its plan cleared, and the found address
        // must still be selected at the top.
        check(homeRun.Finished && directPlan == null && !runLine.Visible && addressFound && Selected().Ip == "172.23.8.66"
          && ((Finding)grid.Rows[0].Tag).Ip == "172.23.8.66" && start.Enabled,
          "GUI finished probe run hides its progress line, keeps the found address selected at the top of the list and offers a new run");
        check(File.Exists(Path.ChangeExtension(fakeEtl, ".csv")) && report.Entries.Values.Any(f => f.Ip == "172.23.8.66"),
          "GUI stopped capture retains findings and writes CSV");
      } finally {
        // The finally block clears every override set in this section and deletes the temp files
        // even when a check throws. Directory.Delete without recursion needs the folder to be
        // empty first.
        timer.Stop();
        backend.RunOverride = null;
        IdentifyOverride = null;
        directPlan = null;
        homeRun = null;
        PortProbeOverride = null;
        BlockerOverride = null;
        LaunchOverride = null;
        ToolsOverride = null;
        LoginOverride = null;
        ReachOverride = null;
        AddressPromptOverride = null;
        AdminOverride = null;
        foreach (string file in Directory.GetFiles(tempDir)) File.Delete(file);
        Directory.Delete(tempDir);
      }

      // Batch probing is run from page 2 with direct link ticked and admin rights granted. A
      // concurrency of 1 probes one target at a time, so the single failure hits the first
      // non-responding target reached.
      SelectFeaturePage(2);
      directLink.Checked = true;
      AdminOverride = () => true;
      ProbeConcurrency = 1;
      var identified = new List<string>();
      // Identified IPs are recorded under a lock because the override may be called from several
      // threads.
      IdentifyOverride = (adapter, ip, token) => {
        lock (identified) identified.Add(ip);
        return new List<string> { "Redfish：Demo BMC（Redfish 1.0.0）" };
      };
      var probed = new List<ProbeTarget>();
      bool failedOnce = false;
      // Two addresses answer with MACs and the rest with an empty string. failedOnce is tested and
      // set under the lock, so exactly one call throws.
      DefaultProbeOverride = (adapter, target, token) => {
        lock (probed) probed.Add(target);
        if (target.Ip == "192.168.128.101") return "02:00:00:00:00:09";
        if (target.Ip == "192.168.0.120") return "02:00:00:00:00:0A";
        lock (probed) {
          if (!failedOnce) {
            failedOnce = true;
            throw new IOException("candidate failure");
          }
        }
        return "";
      };
      try {
        int inFlight = 0, peak = 0, calls = 0;
        object gate = new object();
        var task = fromLoop(() => ProbeDefaults(false));
        while (!task.IsCompleted) {
          Application.DoEvents();
          Thread.Sleep(10);
        }
        task.GetAwaiter().GetResult();
        // Targets reduces the catalog to IP/mask pairs, and each pair must be probed exactly once
        // despite the thrown failure.
        int targetCount = DefaultProfiles.Targets(DefaultProfiles.All).Count;
        check(probed.Count == targetCount && probed.Select(t => t.Ip + "/" + t.Mask).Distinct().Count() == targetCount,
          "GUI batch probes each unique IP and mask on selected adapter and continues after candidate failure");
        check(report.Entries.Values.Any(f => probed.Any(t => t.Ip == f.Ip)) && !busy && defaultProbeCancel == null,
          "GUI batch response enters listening results and completion restores controls");
        check(probed.Count(t => t.Ip == "192.168.128.101") == 2 && scanState.Text.Contains("2 个地址有响应"),
          "GUI response count does not double-count an IP probed with two masks");
        probed.Clear();
        // Cancelling inside the first probe must stop the run after that one target and still
        // clear busy and the cancellation source.
        DefaultProbeOverride = (adapter, target, token) => {
          lock (probed) probed.Add(target);
          defaultProbeCancel.Cancel();
          return "";
        };
        task = fromLoop(() => ProbeDefaults(false));
        while (!task.IsCompleted) {
          Application.DoEvents();
          Thread.Sleep(10);
        }
        task.GetAwaiter().GetResult();
        check(probed.Count == 1 && scanState.Text.StartsWith("已停止") && !scanStop.Enabled && !busy && defaultProbeCancel == null,
          "GUI cancellation keeps current result and prevents subsequent targets");
        // Responders are identified in the background; waiting for IdentifyIdle makes sure the
        // ...:09 row shows the hint before it is read.
        while (!IdentifyIdle.IsCompleted) {
          Application.DoEvents();
          Thread.Sleep(10);
        }
        check(identified.Contains("192.168.128.101") && report.IdentityFor("02:00:00:00:00:09").Contains("Redfish：Demo BMC")
          && grid.Rows.Cast<DataGridViewRow>().Any(r => ((Finding)r.Tag).Mac == "02:00:00:00:00:09" && ((string)r.Cells[4].Value).Contains("Demo BMC")),
          "GUI responding address is identified without credentials and the hint is shown");

        // From here any status text change made off the UI thread sets offThread.
        scanState.TextChanged += watchThread;
        ProbeConcurrency = 4;
        inFlight = 0;
        peak = 0;
        calls = 0;
        gate = new object();
        bool sawBlocked = false;
        bool sawProbing = false;
        // The counters are updated under gate. The 20 ms sleep keeps each probe open long enough
        // for concurrent ones to overlap, so peak records the most that ran at once. With a limit
        // of 4, peak must be 2 to 4 and calls must equal the target count.
        DefaultProbeOverride = (adapter, target, token) => {
          lock (gate) {
            calls++;
            inFlight++;
            peak = Math.Max(peak, inFlight);
          }
          Thread.Sleep(20);
          lock (gate) inFlight--;
          return target.Ip == "192.168.128.101" ? "02:00:00:00:00:09" : "";
        };
        task = fromLoop(() => ProbeDefaults(false));
        while (!task.IsCompleted) {
          // While probing is set, one sample must find DHCP start, the adapter list, restore and
          // bulk probing disabled, with stop-probing and start-listening still enabled.
          if (probing) {
            sawProbing = true;
            sawBlocked |= !dhcpStart.Enabled && !adapters.Enabled && !restore.Enabled && !scanAll.Enabled && scanStop.Enabled && start.Enabled;
          }
          Application.DoEvents();
          Thread.Sleep(5);
        }
        task.GetAwaiter().GetResult();
        check(calls == DefaultProfiles.Targets(DefaultProfiles.All).Count && peak > 1 && peak <= 4 && scanState.Text.Contains("1 个地址有响应")
          && !probing && !offThread,
          "GUI batch probing runs several targets at once and still probes each once");
        check(sawProbing && sawBlocked, "GUI probing blocks DHCP start, adapter change and restore but not listening");

        var swept = new List<ProbeTarget>();
        ProbeConcurrency = 8;
        DefaultProbeOverride = (adapter, target, token) => {
          lock (gate) swept.Add(target);
          return "";
        };
        // A /16 must be rejected before any probe. It is awaited by blocking, which relies on the
        // rejection not needing the message loop.
        ScanSubnet("10.0.0.0/16").GetAwaiter().GetResult();
        check(swept.Count == 0 && scanState.Text.StartsWith("网段无效"), "GUI /24 sweep rejects a larger network before probing");
        task = fromLoop(() => ScanSubnet("192.168.50.7"));
        while (!task.IsCompleted) {
          Application.DoEvents();
          Thread.Sleep(5);
        }
        task.GetAwaiter().GetResult();
        check(swept.Count == 254 && swept.Select(t => t.Ip).Distinct().Count() == 254
          && swept.All(t => t.Mask == "255.255.255.0" && t.Ip.StartsWith("192.168.50."))
          && scanState.Text.Contains("0 个地址有响应") && !offThread,
          "GUI /24 sweep probes every host of the chosen network once");
        scanState.TextChanged -= watchThread;
      } finally {
        // Restores the default concurrency of 8, unticks direct link and returns to the probe page
        // whether or not the probing checks threw.
        DefaultProbeOverride = null;
        IdentifyOverride = null;
        AdminOverride = null;
        ProbeConcurrency = 8;
        directLink.Checked = false;
        SelectFeaturePage(0);
      }

      // The remaining groups receive the check delegate, and the descendant walk and loop starter
      // where they need them.
      AskChecks(check, all, fromLoop);
      ThemeChecks(check, all);
      LanguageChecks(check, all);
      PlainWordingChecks(check, all);
      FeedbackChecks(check);
      UpdateChecks(check);
      // capturePath is restored through the loop so that it runs after messages already queued.
      // The output joins the lines with CRLF and adds a final CRLF; two checks, for example, give
      // "PASS a\r\nFAIL b\r\n".
      var finish = fromLoop(() => {
        capturePath = originalCapture;
        return Task.FromResult(0);
      });
      while (!finish.IsCompleted) {
        Application.DoEvents();
        Thread.Sleep(1);
      }
      finish.GetAwaiter().GetResult();
      return string.Join("\r\n", results) + "\r\n";
    }
  }
}
