/*
 * Rig builds a veth pair and a namespace with shell commands, points NetworkManager's overrides at
 * in-memory lists, and selects the new adapter in the window. Both tests then press the window's
 * buttons and assert on the recorded address changes and command lines. They also check the
 * window's busy, probing, backup and chip state. They need root, run inside OnUiContext, and wait
 * with Pump, with ShownLog supplying the window's log text. In the DHCP test, a timer fills in the
 * address dialog that starting the server opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static BmcKit.Tests.TestSupport;

namespace BmcKit.Tests
{
    // The Default IPs page and the DHCP page run from the window's buttons on a veth this test
    // makes (its other end in the test's own network namespace). Addresses and netsh/powershell go
    // through NetworkManager's override points, which keep the adapter's IPv4 as a list here, so
    // no real interface is changed; a probe of a target ends at the Windows-only neighbour lookup.
    public class ReferenceDhcpJobTests
    {
        sealed class Rig : IDisposable
        {
            /// <summary>
            /// The namespace name uses the process id modulo 10000; for example, pid 123456 gives
            /// bkref3456. Dir is unique for each rig.
            /// </summary>
            public readonly string Ns = "bkref" + Process.GetCurrentProcess().Id % 10000, Dir = Path.Combine(Path.GetTempPath(), "BMCKit-reference-dhcp-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Both lists are written under a lock, so overrides called from other threads don't
            /// corrupt them.
            /// </summary>
            public readonly List<string> Commands = new List<string>(), Addresses = new List<string>();
            /// <summary>
            /// The adapter's IPv4 list as the overrides see it. It starts with one static address,
            /// and a "set address" command replaces it as a whole.
            /// </summary>
            public List<SavedAddress> Current = new List<SavedAddress> { new SavedAddress { Ip = "192.168.231.50", Mask = "255.255.255.0" } };
            public MainForm Form;
            public AdapterInfo Adapter;
            /// <summary>
            /// For example bkref3456h, the host end; the bkref3456d end goes into the namespace.
            /// </summary>
            public string Host { get { return Ns + "h"; } }

            public Rig()
            {
                // Creates the namespace and the pair, moves the d end into the namespace, and
                // brings both ends up. The && chain stops at the first failing step.
                Sh("ip netns add " + Ns + " && ip link add " + Host + " type veth peer name " + Ns + "d && ip link set " + Ns + "d netns " + Ns + " && ip link set " + Host + " up && ip netns exec " + Ns + " ip link set " + Ns + "d up");
                // Gives the new link a moment to appear before the adapter list is read.
                Thread.Sleep(300);
                // Throws if no adapter has the host link's id.
                Adapter = Backend.Adapters().First(a => a.Id == Host);
                // Also kept in the static shown field so ShownLog can read this window's log.
                Form = shown = new MainForm(true);
                NetworkManager n = Form.network;
                n.BackupDirectory = Dir;
                // Returns at once instead of waiting for an address to become usable.
                n.WaitOverride = (a, ip) => { };
                // Each address is copied, so later changes to Current leave a backup that was
                // already taken unchanged.
                n.SnapshotOverride = a => new NetworkBackup { AdapterId = a.Id, Index = a.Ipv4Index, Addresses = Current.Select(x => new SavedAddress { Ip = x.Ip, Mask = x.Mask }).ToList() };
                n.AddressOverride = (a, ip, mask, add) =>
                {
                    lock (Addresses) Addresses.Add((add ? "+" : "-") + ip + "/" + mask);
                    // Removal matches by IP alone, whatever the mask.
                    if (add) Current.Add(new SavedAddress { Ip = ip, Mask = mask }); else Current.RemoveAll(x => x.Ip == ip);
                };
                // "set address" replaces the adapter's IPv4 with the one it names, as netsh does.
                n.CommandOverride = (tool, args) =>
                {
                    lock (Commands) Commands.Add(tool + " " + args);
                    // Only a netsh "set address" line changes Current. Every other command,
                    // powershell included, is only recorded and succeeds with empty output.
                    Match m = Regex.Match(args, "set address .* address=(\\S+) mask=(\\S+)");
                    if (m.Success) Current = new List<SavedAddress> { new SavedAddress { Ip = m.Groups[1].Value, Mask = m.Groups[2].Value } };
                    return new CommandResult { Code = 0, Output = "" };
                };
                // Admin rights are reported as granted, and identifying a device finds nothing.
                Form.AdminOverride = () => true;
                Form.IdentifyOverride = (a, ip, token) => new List<string>();
                Form.Show();
                Application.DoEvents();
                AdapterInfo listed = Form.adapters.Items.OfType<AdapterInfo>().FirstOrDefault(a => a.Id == Host);
                // When the window already lists the adapter, its own item is used, so the
                // selection is an object the list holds.
                if (listed == null) Form.adapters.Items.Add(Adapter); else Adapter = listed;
                Form.adapters.SelectedItem = Adapter;
                Application.DoEvents();
            }

            public void Dispose()
            {
                // The DHCP test's Close may already have disposed the form.
                if (!Form.IsDisposed) Form.Dispose();
                // Cleanup errors are ignored, and the trailing true keeps the shell command from
                // failing when the link is already gone.
                try { Sh("ip netns del " + Ns + "; ip link del " + Host + " 2>/dev/null; true"); } catch (Exception) { }
                if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            }
        }

        static MainForm shown;
        /// <summary>
        /// Empty when no form has been shown or it is already disposed.
        /// </summary>
        static string ShownLog() { return "log: " + (shown == null || shown.IsDisposed ? "" : shown.log.Text); }

        [Fact]
        public void SubnetScanNeedsTheTickStopsOnStopAndRemovesItsSilentTemporaryAddress()
        {
            // Creating the namespace and veth pair needs root.
            Assert.Equal("root", Environment.UserName);
            OnUiContext(() =>
            {
                using (var rig = new Rig())
                {
                    MainForm form = rig.Form;
                    form.SelectFeaturePage(2);
                    form.subnetText.Text = "192.168.231.0";
                    // Without the direct-link tick the scan is refused and nothing is touched.
                    Assert.False(form.scanSubnet.Enabled);
                    form.scanSubnet.PerformClick();
                    Application.DoEvents();
                    // Clicking the disabled button must not add any address.
                    Assert.Empty(rig.Addresses);
                    form.directLink.Checked = true;
                    Assert.True(form.scanSubnet.Enabled);
                    // The user presses Stop once twenty addresses are done.
                    form.scanState.TextChanged += (s, e) => { if (form.probeDone >= 20 && form.scanStop.Enabled) form.scanStop.PerformClick(); };
                    // Emptying the adapter's list means the scan must add a temporary address to
                    // reach the subnet.
                    rig.Current.Clear();
                    form.scanSubnet.PerformClick();
                    // Waits first for the temporary address, then for the job to finish
                    // completely, including its cancellation source being cleared.
                    Pump(() => rig.Addresses.Count > 0, 60, ShownLog);
                    Pump(() => !form.probing && !form.busy && form.defaultProbeCancel == null, 60, ShownLog);

                    // One add and one removal of .254: no device answered, so the temporary
                    // address for this silent subnet was taken away again.
                    Assert.Equal(new[] { "+192.168.231.254/255.255.255.0", "-192.168.231.254/255.255.255.0" }, rig.Addresses);
                    // Stop arrived after at least twenty probes and before the whole range was
                    // done.
                    Assert.InRange(form.probeDone, 20, 252);
                    Assert.Equal(0, form.probeResponded);
                    string state = form.scanState.Text;
                    Assert.StartsWith(L.T("已停止", "Stopped"), state);
                    Assert.Contains(L.F("；已清理 {0} 个无响应网段的临时 IP", "; removed {0} temporary IP(s) from silent subnets", 1), state);
                    // With the temporary address undone, no backup is left and the modified chip
                    // stays hidden.
                    Assert.False(form.network.HasBackup(rig.Adapter));
                    Assert.False(form.modifiedChip.Visible);
                }
            });
        }

        [Fact]
        public void DhcpServerSetsTheAdapterStopsRestoresAndClosingOffersTheRestore()
        {
            Assert.Equal("root", Environment.UserName);
            OnUiContext(() =>
            {
                using (var rig = new Rig())
                {
                    MainForm form = rig.Form;
                    form.SelectFeaturePage(1);
                    // The exact command that puts back the rig's starting address, .50.
                    string index = rig.Adapter.Ipv4Index.ToString(), restored = "netsh interface ipv4 set address name=" + index + " source=static address=192.168.231.50 mask=255.255.255.0 gateway=none store=active";
                    // The user fills the address dialog with a subnet of the test's own and starts.
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += (s, e) =>
                    {
                        AddressDialog d = Application.OpenForms.OfType<AddressDialog>().FirstOrDefault(f => f.Visible);
                        if (d == null) return;
                        foreach (TextBox box in All(d).OfType<TextBox>())
                            if (box.Text.StartsWith("192.168.70.")) box.Text = "192.168.231." + box.Text.Substring(11);
                        d.DirectBox.Checked = true;
                        d.ApplyButton.PerformClick();
                    };
                    timer.Start();
                    try
                    {
                        form.dhcpStart.PerformClick();
                        Pump(() => form.dhcpService.Running && !form.busy, 60, ShownLog);
                        // Starting sets the adapter to the server address .1 through netsh and
                        // runs a powershell command.
                        Assert.Contains("netsh interface ipv4 set address name=" + index + " source=static address=192.168.231.1 mask=255.255.255.0 gateway=none store=active", rig.Commands);
                        Assert.Contains(rig.Commands, c => c.StartsWith("powershell "));
                        Assert.True(form.modifiedChip.Visible && form.dhcpStop.Enabled && !form.dhcpRestore.Enabled);

                        form.dhcpStop.PerformClick();
                        Pump(() => !form.dhcpService.Running && !form.busy, 60, ShownLog);
                        // Stopping runs a second powershell command but leaves the adapter at .1.
                        // Only Restore puts .50 back, which is why the chip stays and Restore
                        // becomes enabled.
                        Assert.Equal(2, rig.Commands.Count(c => c.StartsWith("powershell ")));
                        Assert.Equal("192.168.231.1", rig.Current.Single().Ip);
                        Assert.True(form.modifiedChip.Visible && form.dhcpRestore.Enabled);
                        // A receive that keeps failing (here: Mono has no ReceiveMessageFrom) is
                        // logged about once a second, not in a loop that floods the window.
                        Assert.InRange(Regex.Matches(form.log.Text, L.T("DHCP 处理失败", "DHCP handling failed")).Count, 0, 10);

                        form.dhcpRestore.PerformClick();
                        Pump(() => !form.busy && !form.modifiedChip.Visible, 60, ShownLog);
                        // The restore must end with exactly the command that sets .50 again.
                        Assert.Equal(restored, rig.Commands.Last());
                        Assert.Equal("192.168.231.50", rig.Current.Single().Ip);

                        // Started again and closed: the prompt names the change, and Yes restores.
                        form.dhcpStart.PerformClick();
                        Pump(() => form.dhcpService.Running && !form.busy, 60, ShownLog);
                        List<KeyValuePair<string, string>> asked = null;
                        // Answers the closing prompt with Yes and records the modified adapters it
                        // lists.
                        form.RestorePromptOverride = modified => { asked = modified; return DialogResult.Yes; };
                        form.Close();
                        // Closing restores before the form is disposed, so the checks wait for
                        // IsDisposed.
                        Pump(() => form.IsDisposed, 60, ShownLog);
                        // One modified adapter, named by the host link, whose description mentions
                        // both the current and the original address.
                        Assert.Equal(rig.Host, asked.Single().Key);
                        Assert.Contains("192.168.231.1", asked.Single().Value);
                        Assert.Contains("192.168.231.50", asked.Single().Value);
                        Assert.Equal(restored, rig.Commands.Last());
                        // The adapter's backup file, named after its id, is gone once the restore
                        // is done.
                        Assert.False(File.Exists(Path.Combine(rig.Dir, rig.Host + ".xml")));
                    }
                    finally { timer.Dispose(); }
                }
            });
        }

        /// <summary>
        /// Lists every descendant recursively, each control before its own children.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }
    }
}
