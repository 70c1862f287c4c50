using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

using System.Linq;

namespace BmcKit
{
// Address editor for the two buttons that fix an address: DHCP service and adapter IP add/edit.
// Choices are prefilled where the meaning is unambiguous, including the
// recommended 192.168.70.0/24 server subnet, and checked before applying.
public class AddressDialog : Form
{
    public const string FallbackLocal = "192.168.70.200";
    public const string FallbackMask = "255.255.255.0";
    private readonly TextBox local = new TextBox();
    private readonly TextBox mask = new TextBox();
    private readonly TextBox peer = new TextBox();
    private readonly ComboBox subnet = new ComboBox();
    private readonly CheckBox direct = new CheckBox();
    private readonly Label guess = new Label();
    private readonly Button apply = new Button();
    private readonly AdapterInfo adapter;
    private readonly bool dhcp;
    private readonly bool maskGuessed;
    private string appliedSubnet = "";
    private bool suggesting;
    private bool edited;

    internal Button ApplyButton { get { return apply; } }
    internal CheckBox DirectBox { get { return direct; } }
    // When set, receives the "confirm the adapter is direct" notice instead of a modal MessageBox.
    internal Action<string> NoticeOverride;
    public string LocalIp { get { return local.Text.Trim(); } }
    public string PeerIp { get { return peer.Text.Trim(); } }
    public string Mask { get { return mask.Text.Trim(); } }
    /// <summary>
    /// Trial holds only while the mask is still the prefilled guess. Typing any other mask ends it.
    /// </summary>
    public bool Trial { get { return maskGuessed && Mask == FallbackMask; } }
    // The subnet dropdown keeps its /nn form while the wizard wants the answer; normalise once.
    public static string SubnetShown(string subnet) { var n = IPv4Tools.ParseSubnet(subnet); return IPv4Tools.SubnetText(n.Key, n.Value); }

    public AddressDialog(AdapterInfo a, bool dhcpMode, Finding finding, string reason = null)
    {
        adapter = a; dhcp = dhcpMode;
        Text = dhcp ? L.T("开启 DHCP 服务器", "Start DHCP server") : L.T("当前网卡配置同网段 IP", "Add a same-subnet IP to the adapter");
        // The DHCP subnet row takes 70 pixels, and every later control is shifted down by the same
        // amount.
        var extra = dhcp ? 70 : 0;
        Font = Theme.Ui(10f); ClientSize = new Size(720, 520 + extra);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(new Label { Text = L.F("所选网卡：{0}   {1}", "Adapter: {0}   {1}", L.Now(a.Name), a.Mac),
            Location = new Point(22, 20), Size = new Size(675, 48), ForeColor = Theme.Text });
        Controls.Add(new Label { Text = dhcp ? L.T("本机 IPv4 修改前备份，正常退出恢复；请确认仅直连 BMC。", "The laptop IPv4 is backed up and restored on a normal exit. Cable only to the BMC.")
            : reason != null ? reason + L.T("下面已预填，可修改；新增的是临时地址，原有 IP / DHCP 与网关保留，正常退出时清理。", " A temporary address is filled in below; the existing IP / DHCP and gateway stay, and it is removed on exit.")
            : L.T("新增临时地址，保留原有 IP / DHCP 与网关；正常退出清理。", "Adds a temporary address; the existing IP / DHCP and gateway stay. Removed on exit."),
            Location = new Point(22, 67), Size = new Size(675, 44) });
        if (dhcp)
        {
            Controls.Add(new Label { Text = L.T("\u7f51\u6bb5\u9884\u8bbe\uff08\u624b\u8f93\u540e\u70b9\u4f7f\u7528\uff09", "Subnet preset (type, then Use)"), Location = new Point(24, 113), Size = new Size(225, 36) });
            subnet.Location = new Point(257, 110); subnet.Size = new Size(296, 36); subnet.DropDownStyle = ComboBoxStyle.DropDown;
            subnet.Items.AddRange(CommonSubnets.Select(SubnetShown).ToArray()); Controls.Add(subnet);
            var use = new Button { Text = L.T("使用此网段", "Use subnet"), Location = new Point(566, 109), Size = new Size(126, 33) }; Controls.Add(use);
            subnet.SelectedIndexChanged += delegate { ApplySubnet(subnet.Text); };
            use.Click += delegate { try { ApplySubnet(subnet.Text); } catch (Exception ex) { MessageBox.Show(this, ex.Message, L.T("核对网段", "Check the subnet"), MessageBoxButtons.OK, MessageBoxIcon.Information); } };
        }
        AddField(L.T("笔记本 IPv4", "Laptop IPv4"), local, 110 + extra); AddField(L.T("子网掩码", "Subnet mask"), mask, 165 + extra); AddField(dhcp ? L.T("分配给 BMC 的 IPv4", "IPv4 for the BMC") : L.T("选中的 BMC 地址", "Selected BMC address"), peer, 220 + extra);
        // In DHCP mode this selection fires the SelectedIndexChanged handler attached above. That
        // fills the mask and both addresses and records appliedSubnet.
        if (dhcp) subnet.SelectedItem = SubnetShown(CommonSubnets[0]); else
        {
            // Selecting a device from a scan already knows its address and, when the BMC answered
            // there, its real mask. Keep that typed, but let the user overrule it.
            peer.Text = finding.Ip; peer.ReadOnly = finding.Role != "手动试探";
            maskGuessed = string.IsNullOrEmpty(finding.Mask);
            mask.Text = maskGuessed ? FallbackMask : finding.Mask;
        }
        guess.Text = L.T("掩码未知，已预填 255.255.255.0 试连（不代表 BMC 真实掩码）", "Mask unknown: 255.255.255.0 is filled in for a trial (not the BMC's real mask)"); guess.Location = new Point(22, 281 + extra); guess.Size = new Size(675, 30); guess.Visible = maskGuessed; guess.ForeColor = Theme.Fore(Tone.Warn);
        var type = dhcp ? L.T("租约 1 小时，仅服务指定 MAC 或第一个请求地址的客户端。\r\n会把笔记本网卡设为上面的地址，不提供 Internet 网关 / DNS。", "1-hour lease, served only to the given MAC or the first client that asks.\r\nThe laptop adapter is set to the address above; no Internet gateway or DNS is offered.")
            : L.T("已按 BMC 地址预填同网段的本机地址和掩码，可直接修改。\r\n掩码是推测值；知道 BMC 真实掩码时请改成真实掩码。\r\n网线若接在局域网而不是 BMC 管理口上，新加的 IP 可能与局域网设备冲突。", "A laptop address in the BMC's subnet and a mask are filled in; you can change them.\r\nThe mask is a guess; if you know the BMC's real mask, enter that instead.\r\nIf the cable goes to a LAN instead of the BMC port, the new IP may conflict there.");
        var info = new Label { Text = type, Location = new Point(22, 321), Size = new Size(675, 90), ForeColor = Theme.Fore(Tone.Warn) };
        // The info label is placed at its base position first and then shifted with the rest.
        Controls.Add(guess); Controls.Add(info); info.Top += extra;
        // A VLAN-tagged device is reached through a VLAN this software never builds: the laptop
        // port would have to live in that VLAN too, which it cannot use. Say so before the user acts.
        if (!dhcp && finding.Vlan != null && finding.Vlan != "未见标签" && finding.Vlan != "本机 DHCP") info.Text += L.F("\r\n设备使用 VLAN {0}；本功能不自动配置 VLAN。", "\r\nThe device uses VLAN {0}; this does not set up a VLAN.", finding.Vlan);
        direct.Text = directText;
        direct.ForeColor = Theme.Danger; direct.Location = new Point(22, 416 + extra); direct.Size = new Size(675, 36); Controls.Add(direct);
        apply.Text = dhcp ? L.T("启动服务器", "Start server") : L.T("应用本机 IP", "Apply IP"); apply.Location = new Point(440, 470 + extra); apply.Size = new Size(124, 34); Controls.Add(apply);
        Button cancel = new Button { Text = L.T("取消", "Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(575, 470 + extra), Size = new Size(124, 34) }; Controls.Add(cancel);
        CancelButton = cancel; AcceptButton = apply;
        // Changes made by Suggest itself run with suggesting set. Only the user's own typing marks
        // the laptop address as edited, and after that it is never overwritten.
        mask.TextChanged += delegate { Suggest(); }; peer.TextChanged += delegate { Suggest(); }; local.TextChanged += delegate { if (!suggesting) edited = true; };
        // The direct-link tick is checked before any address validation. Without it, nothing else
        // is checked and the dialog stays open.
        apply.Click += delegate { if (!direct.Checked) { var p = L.F("请先勾选红字的“{0}”，再点“{1}”。", "Tick the red \"{0}\" box first, then click \"{1}\".", directText, dhcp ? L.T("启动服务器", "Start server") : L.T("应用本机 IP", "Apply IP")); if (NoticeOverride != null) NoticeOverride(p); else MessageBox.Show(this, p, L.T("请先确认直连", "Confirm the direct link first"), MessageBoxButtons.OK, MessageBoxIcon.Warning); direct.Focus(); return; }
            // Checks run in this order, and OK is set only after all of them pass. Any exception
            // leaves the dialog open with its message shown.
            try { if (dhcp && subnet.Text.Trim() != appliedSubnet) throw new ArgumentException(L.T("输入了新的网段，请先点击“使用此网段”，再核对本机和 BMC 地址。", "A new subnet was typed: click \"Use subnet\" first, then check the laptop and BMC addresses."));
                IPv4Tools.ValidatePair(LocalIp, PeerIp, Mask); NetworkManager.CheckDuplicateLocalAddress(adapter, LocalIp); if (dhcp) NetworkManager.CheckOtherNetworks(adapter, LocalIp, Mask); DialogResult = DialogResult.OK; Close(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, L.T("请核对地址", "Check the addresses"), MessageBoxButtons.OK, MessageBoxIcon.Information); } };
        // The peer and mask text were set before their TextChanged handlers were attached, so the
        // first suggestion has to be run by hand here.
        if (!dhcp) Suggest(); Theme.StyleDialog(this);
    }
    private void AddField(string label, TextBox box, int y)
    { Controls.Add(new Label { Text = label, Location = new Point(24, y + 4), Size = new Size(225, 36) }); box.Location = new Point(257, y); box.Size = new Size(435, 36); Controls.Add(box); }

    // Keep fixed addresses fixed. Manual DHCP users usually want a predictable private subnet;
    // an always-visible dropdown makes that choice deliberate without silently moving a static host.
    public static readonly string[] CommonSubnets = { "192.168.70.0/24", "192.168.128.0/24", "192.168.0.0/24", "192.168.1.0/24", "192.168.2.0/24", "192.168.10.0/24", "192.168.100.0/24", "192.168.247.0/24", "10.0.0.0/24", "172.16.0.0/24" };
    // Fills the mask, the laptop address and the BMC address from a chosen or typed subnet.
    public void ApplySubnet(string text)
    { var parsed = IPv4Tools.ParseSubnet(text); var mask = parsed.Value; var network = parsed.Key; var hosts = ~mask;
      this.mask.Text = IPv4Tools.Text(mask); local.Text = IPv4Tools.Text(network + 1); peer.Text = IPv4Tools.Text(network + Math.Min(100u, hosts - 1));
      // Stored trimmed because Apply compares it with the trimmed dropdown text. A subnet that was
      // typed but not applied with Use therefore blocks Apply.
      appliedSubnet = text.Trim(); }
    private void Suggest()
    {
        // In DHCP mode the addresses come only from ApplySubnet.
        if (dhcp || edited) return;
        try { suggesting = true;
            // With no BMC address yet, the fixed fallback is shown.
            local.Text = PeerIp.Length == 0 ? FallbackLocal
                : IPv4Tools.SuggestLocal(PeerIp, Mask, NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(x => x.GetIPProperties().UnicastAddresses).Select(x => x.Address.ToString())); }
        catch (ArgumentException) { } catch (InvalidOperationException) { } finally { suggesting = false; }
    }
    /// <summary>
    /// One text serves both the checkbox and the notice, so the notice always quotes the box's
    /// exact wording.
    /// </summary>
    static readonly Txt directText = L.T("我确认该网卡仅直连 BMC，未接入交换机或其他网络", "I confirm this adapter is cabled only to the BMC, not to a switch or another network");
}

// One place that decides which folder this build reads and writes. A second copy of the rule
// is how two builds come to disagree about where the settings live: one app then
// forgets something the other just wrote, silently.
static class AppStorage
{
    /// <summary>
    /// Resolved once, the first time the type is used. Folders created later are not picked up
    /// until the next start.
    /// </summary>
    internal static readonly string Root = Resolve(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    internal static string Resolve(string parent)
    {
        var preferred = Path.Combine(parent, "BMCKit");
        // An existing BMCKit folder wins. Otherwise the older folder names are tried in this
        // order, and the first one found is used. If none exists, BMCKit is returned without being
        // created.
        if (Directory.Exists(preferred)) return preferred;
        foreach (var old in new[] { "SolleMexAIIPKit", "SolleMexIP", "BMCFinder" })
        { var path = Path.Combine(parent, old); if (Directory.Exists(path)) return path; }
        return preferred;
    }
}

// The only place that names the settings file, so a second writer can never create a file the
// app does not look in. Values are stored as their option names ("System", "English"), one per line;
// an unreadable or older file simply reads as the fallback, never as a failure.
static class Settings
{
    internal static string Location = Path.Combine(AppStorage.Root, "Settings.txt");

    internal static LanguageMode LoadLanguage() { return Load("Language", LanguageMode.System); }
    internal static void SaveLanguage(LanguageMode mode) { Save("Language", mode.ToString()); }

    // A FeedbackEndpoint= or UpdateEndpoint= line points that request at another site, such as
    // a test site on this machine. Read at start; an address Feedback.Allowed refuses (plain http
    // to another computer) or that is no address at all is ignored.
    internal static void LoadEndpoints()
    {
        var feedback = LoadAddress("FeedbackEndpoint"); if (feedback != null) Feedback.Endpoint = feedback;
        var update = LoadAddress("UpdateEndpoint"); if (update != null) Updates.Endpoint = update;
    }

    private static string LoadAddress(string name)
    {
        try
        {
            foreach (var raw in File.ReadAllLines(Location, Encoding.UTF8))
            {
                if (!raw.StartsWith(name + "=", StringComparison.Ordinal)) continue;
                Uri uri; var value = raw.Substring(name.Length + 1).Trim();
                if (Uri.TryCreate(value, UriKind.Absolute, out uri) && Feedback.Allowed(uri)) return value;
            }
        }
        catch (Exception) { }
        return null;
    }

    private static T Load<T>(string name, T fallback) where T : struct
    {
        try
        {
            foreach (var raw in File.ReadAllLines(Location, Encoding.UTF8))
            {
                if (!raw.StartsWith(name + "=", StringComparison.Ordinal)) continue;
                // TryParse also accepts numbers and ignores case. IsDefined rejects numbers
                // outside the enum. The first valid line wins.
                T value; if (Enum.TryParse(raw.Substring(name.Length + 1).Trim(), true, out value) && Enum.IsDefined(typeof(T), value)) return value;
            }
        }
        catch (Exception) { }
        // A missing file, a read error or no valid line all give the fallback.
        return fallback;
    }

    private static void Save(string name, string value)
    {
        // Creates the folder on the first save so that the write cannot fail for lack of it.
        Directory.CreateDirectory(Path.GetDirectoryName(Location));
        // Rewrite only our own line: other settings may share this file. Blank and
        // junk lines were never valid options either, so dropping them on the next save is harmless.
        var lines = new List<string>();
        if (File.Exists(Location)) lines.AddRange(File.ReadAllLines(Location, Encoding.UTF8).Where(l => l.Trim().Length > 0 && !l.StartsWith(name + "=", StringComparison.Ordinal)));
        lines.Add(name + "=" + value);
        // Always written with CRLF and a final newline. Encoding.UTF8 adds a BOM, which
        // ReadAllLines recognises.
        File.WriteAllText(Location, string.Join("\r\n", lines) + "\r\n", Encoding.UTF8);
    }
}

// A text in both interface languages; shown in the current one.
public struct Txt
{
    private readonly string zh;
    private readonly string en;
    internal readonly bool Dynamic;

    public Txt(string zh, string en) : this(zh, en, false) { }
    internal Txt(string zh, string en, bool dynamic)
    { var z = zh ?? ""; this.zh = z; this.en = en ?? z; Dynamic = dynamic; }

    /// <summary>
    /// default(Txt) has null fields, so the getters guard again.
    /// </summary>
    public string Zh { get { return zh ?? ""; } }
    public string En { get { return en ?? ""; } }
    /// <summary>
    /// Every mode other than English returns the Chinese text.
    /// </summary>
    public string In(LanguageMode language) { return language == LanguageMode.English ? En : Zh; }
    /// <summary>
    /// Dynamic is not compared.
    /// </summary>
    internal bool SameAs(Txt other) { return Zh == other.Zh && En == other.En; }
    public override string ToString() { return L.Show(this); }
    public static implicit operator string(Txt text) { return text.ToString(); }
}
}
