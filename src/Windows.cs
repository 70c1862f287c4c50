/*
 * Changes and reads IPv4 addresses on Windows adapters, and builds the short modal dialogs the kit
 * uses for administrator rights and cable prompts. Row fills an unmanaged MIB_UNICASTIPADDRESS_ROW
 * at fixed offsets. ReadPrefix and Change pass it to the IP Helper calls and always free it
 * afterwards. Any nonzero status becomes an InvalidOperationException with the Windows message.
 * ShortMessage.Build sizes a form from its title, text and buttons, and AdminDialog and PlugDialog
 * use it for their layout.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BmcKit
{
    // Adds, removes and reads IPv4 unicast addresses through the IP Helper API, using the
    // MIB_UNICASTIPADDRESS_ROW layout.
    public static class NativeAddresses
    {
        [DllImport("iphlpapi.dll")]
        static extern void InitializeUnicastIpAddressEntry(IntPtr row);
        [DllImport("iphlpapi.dll")]
        static extern uint GetUnicastIpAddressEntry(IntPtr row);
        [DllImport("iphlpapi.dll")]
        static extern uint CreateUnicastIpAddressEntry(IntPtr row);
        [DllImport("iphlpapi.dll")]
        static extern uint DeleteUnicastIpAddressEntry(IntPtr row);
        [DllImport("iphlpapi.dll")]
        static extern uint ConvertInterfaceGuidToLuid(ref Guid guid, out ulong luid);

        /// <summary>
        /// Parse throws FormatException when the adapter id is not a GUID; a failed conversion goes
        /// through Check.
        /// </summary>
        public static ulong InterfaceLuid(string id)
        {
            Guid guid = Guid.Parse(id);
            ulong luid;
            Check(ConvertInterfaceGuidToLuid(ref guid, out luid));
            return luid;
        }

        static IntPtr Row(int index, string ip, string id = null)
        {
            // Row layout: address 0 to 27, LUID 32, index 40, prefix and suffix origin 44 and 48,
            // OnLinkPrefixLength 60.
            IntPtr row = Marshal.AllocHGlobal(80);  // the 80-byte MIB_UNICASTIPADDRESS_ROW
            try
            {
                // Zeroes the block before InitializeUnicastIpAddressEntry so any field the call
                // leaves alone starts at zero.
                Marshal.Copy(new byte[80], 0, row, 80);
                InitializeUnicastIpAddressEntry(row);
                Marshal.WriteInt16(row, 0, 2);  // AF_INET, at the start of the embedded storage
                // sin_addr follows the 2-byte family and 2-byte port, so the four address bytes go
                // at offset 4 in network order.
                Marshal.Copy(IPAddress.Parse(ip).GetAddressBytes(), 0, IntPtr.Add(row, 4), 4);
                Marshal.WriteInt32(row, 40, index);
                // Without an id the LUID stays zero, so the row names the interface by its index
                // alone, as ReadPrefix does.
                if (id != null) Marshal.WriteInt64(row, 32, unchecked((long)InterfaceLuid(id)));
                return row;
            }
            catch
            {
                // Frees the block if parsing or the LUID lookup throws, since the caller never
                // receives the pointer.
                Marshal.FreeHGlobal(row);
                throw;
            }
        }
        static void Check(uint result)
        {
            // The status is cast to int for Win32Exception and also printed as the raw number.
            if (result != 0) throw new InvalidOperationException(L.F("Windows 地址操作失败：{0}（{1}）", "Windows address operation failed: {0} ({1})", new Win32Exception((int)result).Message, result));
        }
        // Prefix length of a dotted mask.
        public static int Prefix(string mask)
        {
            // Counts set bits from the top until the first zero bit; 0xFFFFFF00 gives 24. Only the
            // leading run counts, so bits set after a zero are ignored.
            uint value = IPv4Tools.Mask(mask);
            int length = 0;
            while ((value & 0x80000000) != 0) { length++; value <<= 1; }
            return length;
        }
        public static int ReadPrefix(int index, string ip)
        {
            IntPtr row = Row(index, ip, null);
            try
            {
                Check(GetUnicastIpAddressEntry(row));
                // A successful Get fills OnLinkPrefixLength, the byte at offset 60.
                return Marshal.ReadByte(row, 60);
            }
            finally { Marshal.FreeHGlobal(row); }
        }

        public static void Change(AdapterInfo adapter, string ip, string mask, bool add)
        {
            // Row frees its block itself if it throws, so the try below covers only a row that was
            // fully built.
            IntPtr row = Row(adapter.Ipv4Index, ip, adapter.Id);
            try
            {
                if (add)
                {
                    Marshal.WriteInt32(row, 44, 1);  // manual prefix and suffix origin
                    Marshal.WriteInt32(row, 48, 1);
                    Marshal.WriteByte(row, 60, (byte)Prefix(mask));
                    Check(CreateUnicastIpAddressEntry(row));
                }
                else
                {
                    // Only an address Windows reports as present is removed; 1168
                    // (ERROR_NOT_FOUND) counts as already done.
                    uint status = GetUnicastIpAddressEntry(row);
                    if (status == 1168) return;
                    Check(status);
                    // Delete runs on the row Get just filled, so it names the address Windows
                    // reported.
                    Check(DeleteUnicastIpAddressEntry(row));
                }
            }
            finally { Marshal.FreeHGlobal(row); }
        }
    }
}

namespace BmcKit
{
    // Lays out a small dialog: title, explanation and a row of buttons.
    internal static class ShortMessage
    {
        internal static void Build(Form form, string heading, string body, params FlatButton[] buttons)
        {
            // Sets the font before any text is measured, so the sizes below use the dialog font.
            form.Font = Theme.Ui(10f);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.BackColor = Theme.Surface;

            var title = new TextBlock(heading, Theme.Ui(12f, FontStyle.Bold), Theme.Text);
            var text = new TextBlock(body, Theme.Ui(10f), Theme.Muted);
            var content = new StackPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Surface,
                Padding = Theme.Pad(24, 18, 24, 4),
                Spacing = Theme.S(8),
            };
            content.Controls.Add(title);
            content.Controls.Add(text);

            // Every button but the last gets a right margin of 10 scaled units; the last has none,
            // so nothing pads the row's right edge.
            for (int i = 0; i < buttons.Length; i++)
                buttons[i].Margin = i < buttons.Length - 1
                    ? Theme.Pad(0, 0, 10, 0) : Padding.Empty;

            int titleWidth = TextRenderer.MeasureText(heading, title.Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Theme.S(4);
            int actionWidth = 0;
            foreach (var b in buttons) actionWidth += b.GetPreferredSize(Size.Empty).Width + b.Margin.Horizontal;
            // Width is the larger of the title and button-row widths, clamped to 300 to 420 scaled
            // units. A 250-wide title with 200-wide buttons yields 300; longer body text wraps
            // instead of widening.
            int clientW = Math.Min(Theme.S(420), Math.Max(Theme.S(300), Math.Max(titleWidth, actionWidth)));
            // Height adds padding, the one gap between title and text, and their heights when
            // wrapped to clientW.
            int clientH = content.Padding.Vertical + content.Spacing
                + title.GetPreferredSize(new Size(clientW, 0)).Height
                + text.GetPreferredSize(new Size(clientW, 0)).Height;
            var bar = Theme.Bar(new Control[0], buttons);
            bar.Dock = DockStyle.Bottom;
            bar.Height = Theme.S(56);
            bar.Padding = Theme.Pad(24, 0, 24, 8);
            bar.BackColor = Theme.Surface;
            // Adding the Fill panel before the bottom bar makes WinForms dock the bar first, so
            // the content fills only the space above it.
            form.Controls.Add(content);
            form.Controls.Add(bar);
            // Adds back the content panel's left and right padding, since clientW measured the
            // text width inside it.
            form.ClientSize = new Size(clientW + content.Padding.Horizontal, clientH + bar.Height);
            Theme.Attach(form);
        }
    }

    // Offers a relaunch with administrator rights for an operation that needs them.
    public class AdminDialog : Form
    {
        internal readonly FlatButton RestartButton;
        internal readonly FlatButton CancelChoice;

        public AdminDialog(string operation)
        {
            Text = L.T("需要管理员权限", "Administrator rights needed");
            // DialogResult OK closes a modal dialog on click, and the caller reads it to choose
            // the relaunch.
            RestartButton = new FlatButton(L.T("以管理员权限重开", "Restart as administrator"), ButtonKind.Primary, "\uEA18", ButtonSize.Normal) { DialogResult = DialogResult.OK };
            CancelChoice = new FlatButton(L.T("取消", "Cancel"), ButtonKind.Secondary, null, ButtonSize.Normal) { DialogResult = DialogResult.Cancel, MinWidth = Theme.S(80) };
            ShortMessage.Build(this,
                L.F("“{0}”需要管理员权限", "\"{0}\" needs administrator rights", operation),
                L.T("点击重开后，Windows 会请求管理员授权。", "After you click restart, Windows asks for administrator approval."),
                RestartButton, CancelChoice);
            // Enter triggers the restart button and Escape triggers Cancel.
            AcceptButton = RestartButton;
            CancelButton = CancelChoice;
        }
    }

    // Asks to plug the cable in, or to replug it when listening found no device address.
    public class PlugDialog : Form
    {
        internal readonly FlatButton OkButton;
        internal readonly bool Replug;

        public PlugDialog(bool replug)
        {
            // Stored so the caller can tell which prompt was shown.
            Replug = replug;
            Text = L.T("插入网线", "Plug in the cable");
            OkButton = new FlatButton(L.T("知道了", "OK"), ButtonKind.Primary, null, ButtonSize.Normal) { DialogResult = DialogResult.OK, MinWidth = Theme.S(88) };
            // Close also ends a dialog opened without ShowDialog, where DialogResult alone does
            // not close it.
            OkButton.Click += delegate { Close(); };
            if (replug)
                ShortMessage.Build(this,
                    L.T("现在拔下网线，再重新插入", "Unplug the cable now, then plug it back in"),
                    L.F("网线已插着，监听 {0} 秒没有找到设备地址。重插网线后设备会重新报出地址，此窗口自动关闭。",
                        "{0} s of listening on the cable already in found no device address. After a replug the device shows its address again; this window then closes.", 10d),
                    OkButton);
            else
                ShortMessage.Build(this,
                    L.T("现在插入网线到 BMC 管理口", "Plug the cable into the BMC port now"),
                    L.T("探测已开始，网线接通后此窗口自动关闭。", "The probe is running; this window closes once the cable is in."),
                    OkButton);
            // Enter and Escape both press the single OK button.
            CancelButton = AcceptButton = OkButton;
        }
    }
}
