using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BmcKit
{
    /// <summary>
    /// Runs Windows Packet Monitor (pktmon) for one capture at a time: the adapter's packets go into
    /// an ETL record, which is converted to PCAPNG beside it when the capture stops.
    /// </summary>
    public partial class Backend : IDisposable
    {
        /// <summary>
        /// When set, every pktmon command goes here instead of to the program; it gets the
        /// arguments without "pktmon".
        /// </summary>
        public Func<string, CommandResult> RunOverride;
        public bool OwnsCapture;
        public string EtlPath;
        /// <summary>
        /// The pktmon component ID of the captured adapter, or 0 when pktmon did not list it and all
        /// NICs are captured.
        /// </summary>
        public int Component;

        public CommandResult Run(string arguments)
        {
            if (RunOverride != null) return RunOverride(arguments);
            using (var p = new Process())
            {
                p.StartInfo = new ProcessStartInfo("pktmon", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.Default, StandardErrorEncoding = Encoding.Default };
                p.Start();
                // Both streams are read before waiting, so a full pipe cannot stall pktmon.
                var output = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
                // A conversion of a large record can take a while; two minutes covers it.
                if (!p.WaitForExit(120000))
                {
                    try { p.Kill(); } catch (InvalidOperationException) { }
                    throw new TimeoutException(L.F("Packet Monitor 命令超时：pktmon {0}", "Packet Monitor command timed out: pktmon {0}", arguments));
                }
                Task.WaitAll(output, error);
                return new CommandResult { Code = p.ExitCode, Output = (output.Result + error.Result).Trim() };
            }
        }

        /// <summary>
        /// Finds the adapter in "pktmon list" by its MAC; rows read "ID  aa-bb-cc-dd-ee-ff  name".
        /// Returns 0 when no row matches.
        /// </summary>
        internal static int ComponentOf(string list, string mac)
        {
            string wanted = Decoder.NormalizeMac(mac);
            foreach (string line in (list ?? "").Split('\r', '\n'))
            {
                var m = Regex.Match(line, @"^\s*(\d+)\s+((?:[0-9A-Fa-f]{2}-){5}[0-9A-Fa-f]{2})(\s|$)");
                if (m.Success && wanted.Length > 0 && Decoder.NormalizeMac(m.Groups[2].Value) == wanted) return int.Parse(m.Groups[1].Value);
            }
            return 0;
        }

        /// <summary>
        /// Starts capturing the adapter's whole frames into etl. Throws with pktmon's own output
        /// when the capture does not start.
        /// </summary>
        public void Start(AdapterInfo adapter, string etl)
        {
            if (OwnsCapture) throw new InvalidOperationException(L.T("已经在采集，请先停止。", "A capture is already running; stop it first."));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(etl)));
            var list = Run("list");
            Component = list.Code == 0 ? ComponentOf(list.Output, adapter.Mac) : 0;
            // --pkt-size 0 logs each packet whole; the default 128 bytes would cut DHCP and LLDP.
            var started = Run("start --capture --comp " + (Component > 0 ? Component.ToString() : "nics") + " --pkt-size 0 --file-name " + Quote(etl));
            if (started.Code != 0) throw new InvalidOperationException(L.F("Packet Monitor 未能开始采集：{0}", "Packet Monitor could not start capturing: {0}", started.Output));
            EtlPath = etl;
            OwnsCapture = true;
        }

        /// <summary>
        /// Stops the capture and converts its record; returns the PCAPNG path. When pktmon refuses
        /// to stop, the capture is still owned so the stop can be tried again.
        /// </summary>
        public string Stop()
        {
            if (!OwnsCapture) return null;
            var stopped = Run("stop");
            if (stopped.Code != 0) throw new InvalidOperationException(L.F("Packet Monitor 未能停止采集：{0}", "Packet Monitor could not stop capturing: {0}", stopped.Output));
            OwnsCapture = false;
            return ConvertEtl(EtlPath);
        }

        /// <summary>
        /// Converts an ETL record to a PCAPNG of the same name beside it and returns that path.
        /// </summary>
        public string ConvertEtl(string file)
        {
            string pcapng = Path.ChangeExtension(file, ".pcapng");
            var converted = Run("etl2pcap " + Quote(file) + " --out " + Quote(pcapng));
            if (converted.Code != 0 || !File.Exists(pcapng))
                throw new InvalidOperationException(L.F("ETL 转换失败：{0}", "Converting the ETL failed: {0}", converted.Output.Length > 0 ? converted.Output : Path.GetFileName(file)));
            return pcapng;
        }

        /// <summary>
        /// A capture still running when the program ends is stopped, so pktmon does not keep
        /// logging after it.
        /// </summary>
        public void Dispose()
        {
            if (!OwnsCapture) return;
            try { Run("stop"); } catch (Exception) { }
            OwnsCapture = false;
        }
    }
}
