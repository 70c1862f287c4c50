/*
 * Builds the modal dialogs for exiting with changed adapters, confirming a risky action, entering
 * an SSH user name, and reviewing which laptop IPv4 addresses a subnet clear will remove. The
 * first three stack measured text blocks in a filling panel above a bottom-docked button bar. They
 * set the form height by adding up each block's wrapped preferred height plus padding and gaps.
 * Answers come back as the DialogResult assigned to each button, and callers then read public
 * members such as User, Mask and Reviewed. ClearSubnetDialog rebuilds its address list on every
 * mask edit and allows clearing only when the box is ticked and at least one address is listed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BmcKit
{
    /// <summary>
    /// Exit prompt whose result maps Yes to restoring, No to keeping the changes and Cancel to
    /// staying open; Enter picks restore and Escape cancels.
    /// </summary>
    public class RestoreDialog : Form
    {
        /// <summary>
        /// Each pair becomes one row in the card, showing the key passed through L.Now, then a
        /// colon, then the value.
        /// </summary>
        internal readonly List<KeyValuePair<string, string>> Adapters;
        internal readonly FlatButton RestoreButton, KeepButton, CancelChoice;

        public RestoreDialog(List<KeyValuePair<string, string>> adapters)
        {
            Adapters = adapters;
            Text = L.T("退出管理口IP工具箱", "Exit BMC Kit"); Font = Theme.Ui(10);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Surface;

            // Content width is the dialog width minus the panel's 28 + 28 horizontal padding, so
            // at a scale of 1 the text wraps at 580 - 56 = 524 pixels; every measurement below
            // uses this width so the computed height matches the laid-out wrapping.
            int width = Theme.S(580), content = width - Theme.S(56);
            var top = new StackPanel { Dock = DockStyle.Fill, BackColor = Theme.Surface,
                Padding = Theme.Pad(28, 22, 28, 8), Spacing = Theme.S(10) };
            var text = new TextBlock(L.T("下列网卡的设置已被本软件修改，是否恢复原设置？",
                "This program changed the adapters below. Restore their original settings?"), Theme.Ui(13, FontStyle.Bold), Theme.Text);
            top.Controls.Add(text);
            // Measuring with a height of 0 lets the block wrap freely to the content width and
            // report the resulting height.
            int height = text.GetPreferredSize(new Size(content, 0)).Height;
            // A tinted card lists the modified adapters.
            var adapterList = new Card { Fill = Theme.WarnPanel, Line = Color.Empty, Radius = Theme.S(10),
                Padding = Theme.Pad(16, 12, 16, 12), Spacing = Theme.S(6) };
            // The card's height starts with its vertical padding, and each row adds its wrapped
            // height plus Spacing, including after the last row; rows are measured at the content
            // width less the card's own horizontal padding.
            int adapterHeight = adapterList.Padding.Vertical;
            foreach (var pair in adapters)
            {
                var row = new TextBlock(L.Mix("{0}：{1}", L.Now(pair.Key), pair.Value), Theme.Ui(10), Theme.WarnPanelText);
                adapterList.Controls.Add(row);
                adapterHeight += row.GetPreferredSize(new Size(content - adapterList.Padding.Horizontal, 0)).Height
                    + adapterList.Spacing;
            }
            top.Controls.Add(adapterList);
            var note = new TextBlock(L.T("选择保留时，原设置的备份不会删除，下次打开软件仍可一键恢复。",
                "If you keep the changes, the backup of the original settings stays, and the next start can still restore them in one click."),
                Theme.Ui(9.5f), Theme.Muted);
            top.Controls.Add(note);
            // The heading, card and note are three children, so two Spacing gaps separate them,
            // plus the outer panel's vertical padding.
            height += adapterHeight + note.GetPreferredSize(new Size(content, 0)).Height + top.Spacing * 2 + top.Padding.Vertical;

            // Assigning DialogResult lets each button close the modal with that value without a
            // click handler.
            RestoreButton = new FlatButton(L.T("恢复原设置并退出", "Restore and exit"), ButtonKind.Primary, "\uE72C") { DialogResult = DialogResult.Yes };
            KeepButton = new FlatButton(L.T("保留修改并退出", "Keep changes and exit"), ButtonKind.Secondary) { DialogResult = DialogResult.No };
            CancelChoice = new FlatButton(L.T("取消", "Cancel"), ButtonKind.Secondary) { DialogResult = DialogResult.Cancel, MinWidth = Theme.S(80) };
            RestoreButton.Margin = KeepButton.Margin = Theme.Pad(0, 0, 10, 0);
            CancelChoice.Margin = Padding.Empty;
            var buttons = Theme.Bar(new Control[0], new Control[] { RestoreButton, KeepButton, CancelChoice });
            buttons.Dock = DockStyle.Bottom; buttons.Height = Theme.S(64); buttons.Padding = Theme.Pad(28, 0, 28, 8); buttons.BackColor = Theme.Surface;

            Controls.Add(top); Controls.Add(buttons);
            AcceptButton = RestoreButton; CancelButton = CancelChoice;
            // The button bar is docked at the bottom and the panel fills the rest, so the client
            // height is the computed content height plus the bar's height.
            ClientSize = new Size(width, height + buttons.Height);
            Shown += (s, e) => RestoreButton.Focus(); Theme.Attach(this);
        }
    }

    /// <summary>
    /// Styled replacement for MessageBox.Show(..., OKCancel, Warning) with translated buttons.
    /// Returns DialogResult.OK when the administrator agreed.
    /// </summary>
    public class ConsentDialog : Form
    {
        internal readonly FlatButton OkButton, CancelChoice;

        /// <summary>
        /// The warning must not be null because its Length is read; an empty string leaves out the
        /// warning callout entirely.
        /// </summary>
        public ConsentDialog(string caption, string heading, string body, string warning, string ok, string cancel)
        {
            Text = caption; Font = Theme.Ui(10);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Surface;

            int width = Theme.S(620), height;
            var headingLabel = new TextBlock(heading, Theme.Ui(13, FontStyle.Bold), Theme.Text);
            var bodyLabel = new TextBlock(body, Theme.Ui(10), Theme.Text);
            var top = new StackPanel { Dock = DockStyle.Fill, BackColor = Theme.Surface,
                Padding = Theme.Pad(28, 22, 28, 8), Spacing = Theme.S(12) }; // a step more below the title
            int content = width - Theme.S(56);
            top.Controls.Add(headingLabel); top.Controls.Add(bodyLabel);
            // The running height starts with the panel padding, one Spacing gap and both measured
            // texts; the callout adds to it only when present.
            height = top.Padding.Vertical + top.Spacing // an extra step between title and text
                   + headingLabel.GetPreferredSize(new Size(content, 0)).Height
                   + bodyLabel.GetPreferredSize(new Size(content, 0)).Height;
            if (warning.Length > 0)
            {
                var callout = new Card { Fill = Theme.WarnPanel, Line = Color.Empty, Radius = Theme.S(10),
                    Padding = Theme.Pad(16, 12, 16, 12) };
                var line = new TextBlock(warning, Theme.Ui(10, FontStyle.Bold), Theme.WarnPanelText);
                callout.Controls.Add(line); top.Controls.Add(callout);
                // The callout adds another gap, its padded height and its text wrapped at the
                // content width less the callout's horizontal padding.
                height += top.Spacing + callout.Padding.Vertical + line.GetPreferredSize(new Size(content - callout.Padding.Horizontal, 0)).Height;
            }
            OkButton = new FlatButton(ok, ButtonKind.Primary, "\uE768") { DialogResult = DialogResult.OK };
            CancelChoice = new FlatButton(cancel, ButtonKind.Secondary) { DialogResult = DialogResult.Cancel, MinWidth = Theme.S(88) };
            OkButton.Margin = Theme.Pad(0, 0, 10, 0);
            CancelChoice.Margin = Padding.Empty;
            var buttons = Theme.Bar(new Control[0], new Control[] { OkButton, CancelChoice });
            buttons.Dock = DockStyle.Bottom; buttons.Height = Theme.S(64); buttons.Padding = Theme.Pad(28, 0, 28, 8); buttons.BackColor = Theme.Surface;

            Controls.Add(top); Controls.Add(buttons);
            // No AcceptButton is set, and focus starts on Cancel, so pressing Enter activates
            // Cancel rather than OK.
            CancelButton = CancelChoice;
            ClientSize = new Size(width, height + buttons.Height);
            Shown += (s, e) => CancelChoice.Focus(); Theme.Attach(this);
        }
    }

    public class LoginDialog : Form
    {
        internal readonly TextBox NameBox = new TextBox();
        /// <summary>
        /// User name as typed, with surrounding whitespace trimmed; validation and the caller both
        /// use this trimmed value.
        /// </summary>
        public string User { get { return NameBox.Text.Trim(); } }
        private readonly TextBlock problem;

        public LoginDialog(string ip, string initial)
        {
            Text = L.T("打开 SSH", "Open SSH"); Font = Theme.Ui(10);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Surface;

            int width = Theme.S(500), content = width - Theme.S(56);
            var title = new TextBlock(L.F("用 Windows 自带的 SSH 连接 {0}", "Connect to {0} with the SSH built into Windows", ip),
                Theme.Ui(13, FontStyle.Bold), Theme.Text);
            var hint = new TextBlock(L.T("填写 BMC 用户名，密码在 SSH 窗口中输入。需要默认账号时，可在“默认管理口 IP”页查询。",
                "Enter the BMC user name; type the password in the SSH window. Default accounts are on the \"Default IPs\" page."),
                Theme.Ui(10), Theme.Muted);
            // A null initial name shows as an empty box.
            NameBox.Text = initial ?? "";
            NameBox.Font = Theme.Ui(10.5f);
            var field = new FieldBox(NameBox, null, 200);
            // Stays hidden until Connect is pressed with a name that fails validation.
            problem = new TextBlock(L.T("用户名不能为空，也不能含空格、引号或 & | < > ^ % 等符号。",
                "The user name cannot be empty or contain spaces, quotes or symbols such as & | < > ^ %."),
                Theme.Ui(9), Theme.Fore(Tone.Warn)) { Visible = false };

            var body = new StackPanel { Dock = DockStyle.Fill, BackColor = Theme.Surface,
                Padding = Theme.Pad(28, 22, 28, 8), Spacing = Theme.S(10) };
            body.Controls.Add(title); body.Controls.Add(hint); body.Controls.Add(field); body.Controls.Add(problem);
            var connect = new FlatButton(L.T("连接", "Connect"), ButtonKind.Primary) { MinWidth = Theme.S(88) };
            var cancel = new FlatButton(L.T("取消", "Cancel"), ButtonKind.Secondary) { DialogResult = DialogResult.Cancel, MinWidth = Theme.S(88) };
            connect.Margin = Theme.Pad(0, 0, 10, 0);
            cancel.Margin = Padding.Empty;
            // Connect has no DialogResult of its own, so the form stays open on an invalid name;
            // only a name passing RemoteAccess.ValidUser sets OK, which closes the dialog.
            connect.Click += (s, e) => {
                if (RemoteAccess.ValidUser(User)) DialogResult = DialogResult.OK;
                else { problem.Visible = true; NameBox.Focus(); }
            };
            var buttons = Theme.Bar(new Control[0], new Control[] { connect, cancel });
            buttons.Dock = DockStyle.Bottom; buttons.Height = Theme.S(64); buttons.Padding = Theme.Pad(28, 0, 28, 8); buttons.BackColor = Theme.Surface;

            Controls.Add(body); Controls.Add(buttons);
            AcceptButton = connect; CancelButton = cancel;
            // The hidden problem line's height is reserved up front, so showing it needs no
            // resize; four stacked children give three Spacing gaps.
            int height = body.Padding.Vertical + body.Spacing * 3
                + title.GetPreferredSize(new Size(content, 0)).Height
                + hint.GetPreferredSize(new Size(content, 0)).Height
                + field.Height
                + problem.GetPreferredSize(new Size(content, 0)).Height;
            ClientSize = new Size(width, height + buttons.Height);
            // Selecting all on show lets typing replace the prefilled name at once.
            Shown += (s, e) => { NameBox.Focus(); NameBox.SelectAll(); }; Theme.Attach(this);
        }
    }

    // Lists every recorded address of the adapter inside the selected address's subnet
    // under the chosen mask, so only those are cleared.
    public class ClearSubnetDialog : Form
    {
        private readonly Finding finding;
        private readonly NetworkBackup snapshot;
        private readonly TextBox mask = new TextBox();
        private readonly ListBox addresses = new ListBox();
        private readonly Label range = new Label();
        private readonly CheckBox confirm = new CheckBox();
        private readonly Button clear = new Button();
        /// <summary>
        /// IP strings of the addresses currently listed for clearing; UpdateRange rebuilds this on
        /// every mask change and the caller reads it after OK.
        /// </summary>
        public List<string> Reviewed = new List<string>();
        public string Mask { get { return mask.Text.Trim(); } }

        public ClearSubnetDialog(AdapterInfo adapter, Finding selected, NetworkBackup current)
        {
            finding = selected; snapshot = current;
            // This dialog uses fixed pixel positions and sizes rather than Theme.S scaling like
            // the other dialogs.
            Text = L.T("清除当前网卡此网段 IP", "Clear the adapter's IPs in this subnet"); Font = Theme.Ui(10); ClientSize = new Size(740, 485);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            Controls.Add(new Label { Text = L.F("当前网卡：{0}  {1}", "Adapter: {0}  {1}", L.Now(adapter.Name), adapter.Mac),
                Location = new Point(22, 20), Size = new Size(696, 42) });
            Controls.Add(new Label { Text = L.F("参考 IPv4：{0}   （只清除本机地址，不修改 BMC）", "Reference IPv4: {0}   (only laptop addresses are cleared; the BMC is not changed)", selected.Ip),
                Location = new Point(22, 69), Size = new Size(696, 34) });
            Controls.Add(new Label { Text = L.T("清除范围掩码", "Range mask"), Location = new Point(24, 119), Size = new Size(172, 32) });
            mask.Location = new Point(205, 116); mask.Size = new Size(506, 34); Controls.Add(mask);
            // The selected finding's mask wins; when it is empty, the mask of the first saved
            // address that passes IPv4Tools.Same against the selected IP under that address's own
            // mask is used, and entries throwing ArgumentException are skipped.
            mask.Text = selected.Mask;
            if (mask.Text.Length == 0)
                foreach (SavedAddress item in current.Addresses)
                    try { if (IPv4Tools.Same(item.Ip, selected.Ip, item.Mask)) { mask.Text = item.Mask; break; } } catch (ArgumentException) { }
            range.Location = new Point(22, 164); range.Size = new Size(696, 40); range.ForeColor = Theme.AccentText; Controls.Add(range);
            addresses.Location = new Point(22, 211); addresses.Size = new Size(696, 97); Controls.Add(addresses);
            Controls.Add(new Label { Text = L.T("仅清除下列本机地址，其他网段保留；掩码可手改，不代表 BMC 真实掩码。\r\nDHCP 地址可能再出现；恢复 / 正常退出会还原原有静态地址。",
                "Only the laptop addresses listed are cleared; other subnets stay. The mask is editable and is not the BMC's.\r\nA DHCP address may return; restoring or a normal exit puts back the original static addresses."),
                Location = new Point(22, 318), Size = new Size(696, 75), ForeColor = Theme.Fore(Tone.Warn) });
            confirm.Text = L.T("确认清除列表中的本机 IP", "Clear the laptop IPs listed"); confirm.ForeColor = Theme.Danger;
            confirm.Location = new Point(22, 400); confirm.Size = new Size(412, 32); Controls.Add(confirm);
            clear.Text = L.T("清除列出的 IP", "Clear listed IPs"); clear.Location = new Point(430, 441); clear.Size = new Size(146, 32);
            // Closing with OK hands Reviewed and Mask to the caller.
            clear.DialogResult = DialogResult.OK; Controls.Add(clear);
            Button cancel = new Button { Text = L.T("取消", "Cancel"), Location = new Point(588, 441), Size = new Size(128, 32), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel); CancelButton = cancel;
            mask.TextChanged += delegate { UpdateRange(); };
            // Ticking or unticking re-applies the same enable rule UpdateRange ends with.
            confirm.CheckedChanged += delegate { clear.Enabled = confirm.Checked && Reviewed.Count > 0; };
            UpdateRange(); Theme.StyleDialog(this);
        }

        private void UpdateRange()
        {
            // Both lists are emptied first, so an invalid mask leaves Reviewed empty and the clear
            // button disabled.
            Reviewed.Clear();
            addresses.Items.Clear();
            try
            {
                uint maskNumber = IPv4Tools.Mask(Mask);
                range.Text = L.F("清除范围：网段 {0}，掩码 {1}", "Range: subnet {0}, mask {1}", IPv4Tools.Text(IPv4Tools.Number(finding.Ip) & maskNumber), IPv4Tools.Text(maskNumber));
                // Each saved address that NetworkManager.SubnetAddresses returns for this IP and
                // mask is recorded in Reviewed and shown with a DHCP or manual tag.
                foreach (SavedAddress item in NetworkManager.SubnetAddresses(snapshot, finding.Ip, Mask))
                {
                    Reviewed.Add(item.Ip);
                    addresses.Items.Add(item.Ip + "  /  " + item.Mask + (item.Dynamic ? "  （DHCP）" : L.T("  （手工 / 临时）", "  (manual / temporary)")));
                }
                // The placeholder line is not added to Reviewed, so the clear button stays
                // disabled.
                if (Reviewed.Count == 0)
                    addresses.Items.Add(L.T("当前网卡在此网段没有 IPv4 地址。", "The adapter has no IPv4 address in this subnet."));
            }
            catch (ArgumentException) { range.Text = L.T("请填写有效的清除范围掩码。", "Enter a valid range mask."); }
            // Clearing requires both the ticked confirmation and at least one listed address.
            clear.Enabled = confirm.Checked && Reviewed.Count > 0;
        }
    }
}
