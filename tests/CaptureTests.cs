/*
 * Tests packet capture from end to end. It drives the program's own command switch through
 * reflection, so exceptions surface with their real types. It covers the packet monitor backend
 * against scripted command answers, and a live run that captures traffic on a private veth pair
 * and then browses the result in two record history windows. Every test makes its own uniquely
 * named temporary directory and deletes it in a finally block, so runs do not see each other's
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static BmcKit.Tests.TestSupport;

namespace BmcKit.Tests
{
    public class CaptureTests
    {
        static string Sample { get { return Data("bmc-veth.pcapng"); } }

        static string TempDir()
        {
            // The N format gives 32 hex digits with no dashes, so the folder name is a single
            // path-safe token.
            var dir = Path.Combine(Path.GetTempPath(), "BMCKit-capture-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // The program's command switch, as Main reaches it.
        static bool RunCommand(params string[] args)
        {
            var method = typeof(Program).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Static);
            // Invoke wraps anything the method throws in TargetInvocationException. Rethrowing the
            // inner exception through ExceptionDispatchInfo keeps its type and stack, so
            // Assert.Throws<InvalidDataException> matches it. The trailing bare throw is never
            // reached; it only lets the catch block end without a return value.
            try { return (bool)method.Invoke(null, new object[] { args }); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        [Fact]
        public void AnalyzeTurnsADumpcapCaptureIntoCsvAndSummary()
        {
            // tests/data/bmc-veth.pcapng: dumpcap on a veth while tests/sim/device.py sent ARP, DHCP
            // DISCOVER and LLDP as 14:18:77:5A:6B:7C / 192.168.0.120.
            var dir = TempDir();
            try
            {
                var csv = Path.Combine(dir, "out.csv");
                Assert.True(RunCommand("--analyze", Sample, csv, "a2-55-2b-85-69-e1"));
                var rows = RecordStore.ReadCsv(File.ReadAllText(csv, Encoding.UTF8));
                // Single requires exactly one row for the device's address, and columns are read
                // by position, so reordering the CSV columns breaks these checks.
                var device = rows.Single(r => r[0] == "192.168.0.120");
                Assert.Equal("14:18:77:5A:6B:7C", device[1]);
                Assert.Contains("ARP", device[4]);
                Assert.Contains("LLDP", device[4]);
                Assert.Equal("Dell", device[10]);
                Assert.Contains("bmc-sim", device[11]);
                // The device's MAC must also appear on a row keyed by some other address, so rows
                // are per address and not per MAC.
                Assert.Contains(rows, r => r[1] == "14:18:77:5A:6B:7C" && r[0] != "192.168.0.120");
                // The summary is compared in the current language. Any leading byte order mark is
                // trimmed, and the text must begin with the packet count, 3 for this sample.
                Assert.StartsWith(((string)L.F("报文记录: {0}", "Packets: {0}", 3)), File.ReadAllText(csv + ".summary.txt", Encoding.UTF8).TrimStart('\uFEFF'));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void AnalyzeRefusesCutOffAndForeignFilesWithItsOwnText()
        {
            var dir = TempDir();
            try
            {
                var cut = Path.Combine(dir, "cut.pcapng");
                // The first 200 bytes of a valid capture give a file that starts correctly but
                // ends mid-record.
                File.WriteAllBytes(cut, File.ReadAllBytes(Sample).Take(200).ToArray());
                var text = Path.Combine(dir, "notes.pcapng");
                // The extension is .pcapng but the content is plain text, so the format is judged
                // from the bytes and not from the name.
                File.WriteAllText(text, "These are notes about a server, not a capture file.");
                var ex = Assert.Throws<InvalidDataException>(() => RunCommand("--analyze", cut, Path.Combine(dir, "a.csv")));
                Assert.Equal(L.T("抓包文件被截断。", "The capture file is truncated."), ex.Message);
                ex = Assert.Throws<InvalidDataException>(() => RunCommand("--analyze", text, Path.Combine(dir, "b.csv")));
                Assert.Equal(L.T("不支持的抓包文件格式。", "Unsupported capture file format."), ex.Message);
                // The refused input leaves no output behind: no partial CSV is written before the
                // failure.
                Assert.False(File.Exists(Path.Combine(dir, "a.csv")));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void PacketMonitorCommandsAndTheirFailures()
        {
            var sent = new List<string>();
            var answers = new Dictionary<string, CommandResult>
            {
                { "list", new CommandResult { Code = 0, Output = "Network Adapters:\r\nId MAC Address       Name\r\n-- -----------       ----\r\n 9 14-18-77-5A-6B-7C Ethernet 2\r\n 7 00-15-5D-00-2B-13 Wi-Fi" } },
                { "start", new CommandResult { Code = 1, Output = "The requested resource is in use." } },
            };
            // Every command is recorded, and its answer is chosen by the first word. Commands with
            // no scripted answer succeed with empty output, which is how the conversion later runs
            // without producing a file.
            var backend = new Backend { RunOverride = c => { sent.Add(c); var key = c.Split(' ')[0]; return answers.ContainsKey(key) ? answers[key] : new CommandResult { Code = 0, Output = "" }; } };
            var adapter = new AdapterInfo { Name = "Ethernet 2", Mac = "14:18:77:5A:6B:7C" };
            var etl = Path.Combine(TempDir(), "capture.etl");
            // A refused start reports pktmon's own words and leaves no capture owned.
            var ex = Assert.Throws<InvalidOperationException>(() => backend.Start(adapter, etl));
            Assert.Contains("The requested resource is in use.", ex.Message);
            Assert.False(backend.OwnsCapture);
            // sent[0] is the adapter listing. The start command must carry component 9, the Id
            // that the listing gives for the adapter's MAC, so the colon form 14:18:77:5A:6B:7C
            // has been matched against the dashed 14-18-77-5A-6B-7C.
            Assert.StartsWith("start --capture --comp 9 --pkt-size 0 --file-name ", sent[1]);
            Assert.Contains(etl, sent[1]);

            answers["start"] = new CommandResult { Code = 0, Output = "" };
            answers["stop"] = new CommandResult { Code = 1, Output = "Access is denied." };
            backend.Start(adapter, etl);
            Assert.True(backend.OwnsCapture && backend.EtlPath == etl);
            // A refused stop keeps the capture owned, so the stop can be tried again.
            Assert.Throws<InvalidOperationException>(() => backend.Stop());
            Assert.True(backend.OwnsCapture);
            // A conversion that leaves no PCAPNG is a failure, not an empty record.
            answers.Remove("stop");
            ex = Assert.Throws<InvalidOperationException>(() => backend.Stop());
            Assert.False(backend.OwnsCapture);
            Assert.StartsWith("etl2pcap ", sent.Last());
            Directory.Delete(Path.GetDirectoryName(etl), true);
        }

        [Fact]
        public void PacketMonitorRunOnAVethLeavesARecordTheHistoryReadsConvertsAndDeletes()
        {
            // Needs root for the network namespace and the capture; the veth is this test's own.
            Assert.Equal("root", Environment.UserName);
            Assert.True(File.Exists("/usr/bin/dumpcap"), "dumpcap (wireshark-common) is missing");
            // Taking the process id modulo 100000 caps it at five digits, so the namespace and
            // link names stay short and differ between concurrent runs.
            string root = Root(), ns = "bkc" + Process.GetCurrentProcess().Id % 100000, host = ns + "h", peer = ns + "d";
            string dir = TempDir(), captures = Path.Combine(dir, "Captures"), old = Path.Combine(dir, "Old");
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PKTMON_STUB_STATE", Path.Combine(dir, "pktmon.json"));
            // Prepending the repository's stubs directory makes commands the backend starts by
            // name resolve there first. The stub state file lives in the temporary directory,
            // which is removed at the end.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + ":" + path);
            var backend = new Backend();
            try
            {
                Sh("ip netns add " + ns + " && ip link add " + host + " type veth peer name " + peer + " && ip link set " + peer + " netns " + ns
                    + " && ip link set " + host + " up && ip netns exec " + ns + " ip link set " + peer + " up");
                // The adapter's MAC is read from sysfs, so the local set below excludes exactly
                // the capturing side of the pair.
                var adapter = new AdapterInfo { Name = host, Mac = File.ReadAllText("/sys/class/net/" + host + "/address").Trim() };
                var etl = Path.Combine(captures, "capture-run.etl");
                backend.Start(adapter, etl);
                Assert.True(backend.OwnsCapture);
                Sh("ip netns exec " + ns + " python3 " + Path.Combine(root, "tests", "sim", "device.py") + " " + peer + " 14:18:77:5A:6B:7C 192.168.0.120 --rounds 2");
                // The pause gives the capture time to take in the last frames before it is
                // stopped.
                Thread.Sleep(500);
                var locals = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Decoder.NormalizeMac(adapter.Mac) };
                // The stop path of the main window: stop, convert, read, CSV beside the record.
                var report = Report.FromCapture(backend.Stop(), locals, true);
                Assert.False(backend.OwnsCapture);
                Assert.Contains(report.Entries.Values, f => f.Ip == "192.168.0.120" && f.Mac == "14:18:77:5A:6B:7C");
                // The stop leaves exactly three files for one record, in extension order .csv,
                // .etl and .pcapng. The history window's record count relies on this.
                Assert.Equal(new[] { ".csv", ".etl", ".pcapng" }, Directory.GetFiles(captures).Select(Path.GetExtension).OrderBy(x => x));

                Directory.CreateDirectory(old);
                // Only the raw trace is copied, so the record in Old has no PCAPNG and must be
                // converted before anything can be read.
                File.Copy(etl, Path.Combine(old, "earlier.etl"));
                using (var history = new RecordWindow(captures, locals, file => Task.Run(() => backend.ConvertEtl(file))))
                {
                    history.Show();
                    // Results appear only after the window's background read finishes, so the test
                    // pumps messages until they arrive.
                    Pump(() => history.ResultCount > 0, 10);
                    Assert.Equal(1, history.RecordCount);
                    // The history reading of the record must find as many entries as the report
                    // built at stop time.
                    Assert.Equal(report.Entries.Count, history.ResultCount);
                    // Clear all, once confirmed, deletes every record's files.
                    history.ConfirmOverride = question => true;
                    history.ClearButton.PerformClick();
                    Assert.Equal(0, history.RecordCount);
                    Assert.Empty(Directory.GetFiles(captures));
                }
                using (var history = new RecordWindow(old, locals, file => Task.Run(() => backend.ConvertEtl(file))))
                {
                    history.Show();
                    // An unconverted record never gets results, so the wait is on the state text
                    // leaving its reading message.
                    Pump(() => history.StateText.Length > 0 && history.StateText != L.T("正在读取记录…", "Reading the record…"), 10);
                    Assert.Equal(0, history.ResultCount);
                    // The convert button is a private field, reached by reflection. It must be
                    // enabled because the record still lacks a PCAPNG.
                    var convert = (Button)typeof(RecordWindow).GetField("convertButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(history);
                    Assert.True(convert.Enabled);
                    convert.PerformClick();
                    Pump(() => history.ResultCount > 0, 10);
                    Assert.Equal(report.Entries.Count, history.ResultCount);
                    // Delete takes the selected record with the PCAPNG the conversion left.
                    history.ConfirmOverride = question => true;
                    history.Records.SetSelected(0, true);
                    history.DeleteButton.PerformClick();
                    Assert.Equal(0, history.RecordCount);
                    Assert.Empty(Directory.GetFiles(old));
                }
            }
            finally
            {
                // The backend is disposed and PATH restored even when a check fails. Teardown
                // errors from ip are swallowed so that the directory is still deleted.
                backend.Dispose();
                Environment.SetEnvironmentVariable("PATH", path);
                try { Sh("ip netns del " + ns + "; ip link del " + host + " 2>/dev/null; true"); } catch (Exception) { }
                Directory.Delete(dir, true);
            }
        }
    }
}
