/*
 * Four async handlers on the main form change the adapter picked in the adapters list: clearing
 * one subnet's addresses, adding a temporary same-subnet address, restoring the saved setup, and
 * starting a DHCP server. Each one returns early while probing is set or NeedAdmin() returns
 * false. Every network call runs on Task.Run inside lock(networkLock), so it is serialized with
 * other holders of that lock, while dialogs and labels are touched only after the await, back on
 * the form's thread. Exceptions go to Error.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The snapshot is taken before the dialog opens, so the dialog receives the adapter's
        /// current state; the removal then uses the finding's IP together with the mask and
        /// Reviewed value chosen in the dialog, and it returns the count that is logged.
        /// </summary>
        async Task ClearSubnet(Finding f)
        {
            if (probing || !NeedAdmin())
                return;
            AdapterInfo a = adapters.SelectedItem as AdapterInfo;
            if (a == null || f == null)
                return;
            // busy is set before the first await and cleared in finally, so every exit path resets
            // it and calls ControlsState again, including a cancelled dialog or a throw.
            busy = true;
            ControlsState();
            try
            {
                // Snapshot first, but never hold networkLock across UI calls.
                NetworkBackup snap = await Task.Run(() =>
                {
                    lock (networkLock) { return network.Snapshot(a); }
                });
                using (ClearSubnetDialog d = new ClearSubnetDialog(a, f, snap))
                {
                    // This return sits inside the try, so finally still runs and clears busy.
                    if (d.ShowDialog(this) != DialogResult.OK)
                        return;
                    int removed = await Task.Run(() =>
                    {
                        lock (networkLock) { return network.ClearSubnet(a, f.Ip, d.Mask, d.Reviewed); }
                    });
                    networkState.Text = L.F("已清除所选网卡此网段的 {0} 个本机 IP。", "Cleared {0} laptop IP(s) in this subnet from the adapter.", removed);
                    Log(L.F("已清除所选网卡此网段的 {0} 个本机 IP。其他网段地址保留；DHCP 获取的地址可能自动再次出现。", "Cleared {0} laptop IP(s) in this subnet from the adapter. Other subnets stay; an address from DHCP may come back by itself.", removed));
                }
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            finally
            {
                busy = false;
                ControlsState();
            }
        }

        async Task AddSubnet(Finding f, string reason)
        {
            // A non-null reason gets a visible explanation while probing; with a null reason, the
            // probe case falls through to the silent return below.
            if (probing && reason != null)
            {
                MessageBox.Show(this,
                    L.T("正在探测默认地址，网卡暂不能修改。探测结束后再打开。",
                        "Default addresses are being probed, so the adapter cannot be changed now. Open it once the probe ends."),
                    Brand.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (probing || !NeedAdmin())
                return;
            AdapterInfo a = adapters.SelectedItem as AdapterInfo;
            if (a == null || f == null)
                return;
            using (AddressDialog d = new AddressDialog(a, false, f, reason))
            {
                // When AddressPromptOverride is set, it replaces the modal dialog, but only
                // DialogResult.OK continues.
                if ((AddressPromptOverride != null ? AddressPromptOverride.Invoke(d) : d.ShowDialog(this)) != DialogResult.OK)
                {
                    if (reason != null)
                        Log(L.T("未添加同网段 IP，网卡未修改，也没有打开。", "No same-subnet IP was added: the adapter is unchanged and nothing was opened."));
                    return;   // 取消只是停住
                }
                // busy is set only after the dialog is confirmed, so cancelling leaves the
                // controls state as it was.
                busy = true;
                ControlsState();
                try
                {
                    await Task.Run(() =>
                    {
                        lock (networkLock) { network.AddSameSubnet(a, d.LocalIp, d.Mask); }
                    });
                    networkState.Text = a.Name + " → " + d.LocalIp + " / " + d.Mask;
                    Reached(f);   // now reachable, so the report can say the address was reached
                    Log(L.F("已为所选网卡配置临时地址：{0}，掩码 {1}{2}。原 IP / DHCP / 网关保留；现在可以打开网页、SSH 或 Telnet。",
                        "Temporary address added to the adapter: {0}, mask {1}{2}. The original IP / DHCP / gateway stay; you can now open the web page, SSH or Telnet.",
                        d.LocalIp, d.Mask, d.Trial ? L.T("（掩码 255.255.255.0 为试连值，不是从 BMC 读到的掩码）", " (255.255.255.0 is a trial mask, not one read from the BMC)") : L.Mix("")));
                }
                catch (Exception ex)
                {
                    Error(ex);
                }
                finally
                {
                    busy = false;
                    ControlsState();
                }
            }
        }

        async Task RestoreNetwork()
        {
            if (probing || !NeedAdmin())
                return;
            AdapterInfo a = adapters.SelectedItem as AdapterInfo;
            if (a == null)
                return;
            busy = true;
            ControlsState();
            try
            {
                await Task.Run(() =>
                {
                    lock (networkLock) { network.Restore(a, false); }
                });
                Log(L.F("已恢复网卡原配置：{0}", "Adapter restored: {0}", a.Name));
                networkState.Text = L.T("已恢复原网卡设置。监听前无需手动配置 IP。", "The adapter settings are restored. Listening needs no manual IP.");
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            finally
            {
                busy = false;
                ControlsState();
            }
        }

        async System.Threading.Tasks.Task StartDhcp()
        {
            if (probing || !NeedAdmin())
                return;
            AdapterInfo a = adapters.SelectedItem as AdapterInfo;
            if (a == null)
                return;
            // The adapter must be Ethernet-typed, its State must equal the connected label, and
            // Physical must not be false; otherwise the handler only logs and returns.
            if (a.Kind != NetworkInterfaceType.Ethernet || a.State != "已连接" || a.Physical == false)
            {
                Log(L.T("DHCP 服务器请选择已连接的真实有线 / USB 网卡。", "For the DHCP server choose a connected, real wired / USB adapter."));
                return;
            }
            // The second argument is true here, which gives the DHCP variant of the dialog with no
            // finding or reason; it supplies the server IP, the peer IP and the mask.
            using (AddressDialog dhcp = new AddressDialog(a, true, null, null))
            {
                if (dhcp.ShowDialog(this) != DialogResult.OK)
                    return;
                // The engine's values are copied out of the dialog before StartDedicatedDhcp is
                // awaited, and the dialog is disposed once that call finishes.
                DhcpEngine engine = new DhcpEngine();
                engine.ServerIp = dhcp.LocalIp;
                engine.ClientIp = dhcp.PeerIp;
                engine.Mask = dhcp.Mask;
                engine.AllowedMac = "";
                engine.LocalMacs = LocalMacs();
                await StartDedicatedDhcp(a, engine, false);
            }
        }
    }
}
