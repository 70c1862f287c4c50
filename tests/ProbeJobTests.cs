using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static BmcKit.Tests.TestSupport;

namespace BmcKit.Tests
{
    // The main window's probe job as a user runs it: choose the adapter, Start IP probe, pktmon
    // (stubs/pktmon) captures a veth whose other end, in a network namespace, is a simulated BMC.
    public class ProbeJobTests
    {
        [Fact]
        public void StartIpProbeOnAVethShowsTheDeviceAsksToOfferDhcpEndsByItselfAndKeepsItsRecord()
        {
            // Root is needed for the namespace, the veth and the capture; there is no skip.
            Assert.Equal("root", Environment.UserName);
            string root = Root(), ns = "bkprobe", host = "bkprobeh", peer = "bkprobed", mac = "02:C9:AA:00:00:42";
            string dir = Path.Combine(Path.GetTempPath(), "BMCKit-probe-" + Guid.NewGuid().ToString("N"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PKTMON_STUB_STATE", Path.Combine(dir, "pktmon.json"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + ":" + path);
            SynchronizationContext old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            L.Use(LanguageMode.Chinese);
            var form = new MainForm(true);
            try
            {
                Sh("ip netns del " + ns + " 2>/dev/null; ip link del " + host + " 2>/dev/null; ip netns add " + ns + " && ip link add " + host + " type veth peer name " + peer
                    + " && ip link set " + peer + " netns " + ns + " && ip link set " + host + " up && ip netns exec " + ns + " ip link set " + peer + " up");
                var asked = new List<string>();
                form.AskOverride = (kind, text) => { asked.Add(kind + ": " + text); return false; };
                form.IdentifyOverride = (a, ip, token) => new List<string>();
                form.PortProbeOverride = (a, ip) => new HashSet<int>();
                form.captureDirectory = Path.Combine(dir, "Captures");
                form.Show();
                Application.DoEvents();
                // Refresh lists this machine's adapters; the user picks the veth and 10 seconds.
                form.refresh.PerformClick();
                form.adapters.SelectedItem = form.adapters.Items.Cast<AdapterInfo>().Single(a => a.Name == host);
                form.seconds.Value = 10;
                form.start.PerformClick();
                Pump(() => form.running, 10);
                Assert.True(form.backend.OwnsCapture && form.stop.Enabled && !form.start.Enabled);

                Sh("ip netns exec " + ns + " python3 " + Path.Combine(root, "tests", "sim", "device.py") + " " + peer + " " + mac + " 192.168.77.42 --rounds 2");
                Pump(() => form.grid.Rows.Count >= 2, 10);
                // The bottom bar counts up to the chosen seconds.
                Assert.Equal(10, form.progress.Maximum);
                var rows = form.grid.Rows.Cast<DataGridViewRow>().ToList();
                var device = rows.Single(r => (string)r.Cells[0].Value == "192.168.77.42");
                Assert.Equal(mac, device.Cells[1].Value);
                Assert.Contains("ARP", (string)device.Cells[5].Value);
                Assert.Contains("LLDP", (string)device.Cells[5].Value);
                Assert.Contains(rows, r => (string)r.Cells[1].Value == mac && ((string)r.Cells[5].Value).Contains("DHCP"));
                // The device asked for an address, so the window offered it a one-off lease.
                Pump(() => asked.Count > 0, 5);
                Assert.StartsWith("Dhcp: ", asked[0]);
                Assert.Contains(mac, asked[0]);

                // The run ends by itself once the chosen seconds have passed.
                Pump(() => !form.running && !form.busy && !form.backend.OwnsCapture, 20);
                Assert.True(form.start.Enabled && !form.stop.Enabled);
                Assert.Contains(form.report.Entries.Values, f => f.Ip == "192.168.77.42" && f.Mac == mac);
                var record = RecordStore.List(form.captureDirectory).Single();
                Assert.Equal(new[] { ".csv", ".etl", ".pcapng" }, record.Files.Select(Path.GetExtension).OrderBy(x => x));
                Assert.Contains(RecordStore.Read(record, new HashSet<string>()).Rows, r => r[0] == "192.168.77.42" && r[1] == mac);

                // A start that fails (the veth is down) ends in the program's error message and
                // clears the previous run with its verdict.
                Sh("ip link set " + host + " down");
                var close = new System.Windows.Forms.Timer { Interval = 50 };
                close.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.Close(); };
                close.Start();
                form.start.PerformClick();
                Pump(() => !form.busy && form.status.Text == "操作失败 · 详见日志", 10, () => form.status.Text);
                close.Dispose();
                Assert.Contains("not up", form.log.Text);
                Assert.True(form.homeRun == null && !form.runLine.Visible && form.grid.Rows.Count == 0);
            }
            finally
            {
                form.backend.Dispose();
                form.Dispose();
                SynchronizationContext.SetSynchronizationContext(old);
                Environment.SetEnvironmentVariable("PATH", path);
                try { Sh("ip netns del " + ns + "; ip link del " + host + " 2>/dev/null; true"); } catch (Exception) { }
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
