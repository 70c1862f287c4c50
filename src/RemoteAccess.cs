using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BmcKit
{
    /// <summary>
    /// The ways a BMC offers remote access over its network port: probing its
    /// service ports, checking routing and proxies, building web links and
    /// locating the Windows clients that open a terminal session.
    /// </summary>
    public static class RemoteAccess
    {
        public const int Https = 443;
        public const int Http = 80;
        public const int Ssh = 22;
        public const int Telnet = 23;

        /// <summary>Standard service ports, for hosts that do not publish their own.</summary>
        public static readonly int[] ServicePorts = { Https, Http, Ssh, Telnet };

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern uint GetBestInterfaceEx(byte[] destination, out uint index);

        /// <summary>
        /// Whether Windows would use the interface <paramref name="index"/> to reach <paramref name="peer"/>.
        /// </summary>
        /// <param name="peer">The destination address.</param>
        /// <param name="index">The interface index to compare with; 0 or less never matches.</param>
        /// <returns>True only when Windows reports that very interface as the best route.</returns>
        /// <remarks>
        /// The interface's IP address — NetworkInterface.GetIPProperties().UnicastAddresses
        /// — lists every configured address on it, including link-local ones that
        /// apply to no destination, so the route is asked for instead of comparing addresses.
        /// </remarks>
        public static bool RoutesVia(IPAddress peer, int index)
        {
            // GetBestInterfaceEx takes a raw sockaddr. Serializing an IPEndPoint yields that
            // layout, including the IPv6 scope id, and port 0 does not affect the route lookup.
            SocketAddress endpoint = new IPEndPoint(peer, 0).Serialize();
            byte[] bytes = new byte[endpoint.Size];
            // SocketAddress exposes its bytes only through the indexer, so they are copied one at
            // a time.
            for (int i = 0; i < bytes.Length; i++) bytes[i] = endpoint[i];

            uint chosen;
            // Index is tested first so a non-positive index never reaches the call; any nonzero
            // return, which is an error code, reads as "not routed here".
            return index > 0 && GetBestInterfaceEx(bytes, out chosen) == 0 && chosen == index;
        }

        /// <summary>
        /// Reading Exception marks a faulted connect as observed, so an abandoned probe never
        /// raises UnobservedTaskException; the empty body is intended.
        /// </summary>
        private static readonly Action<Task> Quiet = t => { if (t.Exception != null) { } };
        /// <summary>
        /// A continuation finishes whether the connect succeeds or fails, so the WhenAll wait below
        /// never throws for a refused port.
        /// </summary>
        private static readonly Func<KeyValuePair<int, Task>, Task> OutcomeOf = x => x.Value.ContinueWith(t => { });
        /// <summary>
        /// Only a finished connect counts; refused (faulted) and still-pending probes are both left
        /// out.
        /// </summary>
        private static readonly Func<KeyValuePair<int, Task>, bool> Ran = x => x.Value.Status == TaskStatus.RanToCompletion;
        private static readonly Func<KeyValuePair<int, Task>, int> Port = x => x.Key;

        /// <summary>Returns the subset of <paramref name="ports"/> accepting TCP.</summary>
        /// <param name="peer">The address to reach.</param>
        /// <param name="source">The address to bind the probes to, or <see cref="IPAddress.Any"/> for the routed port.</param>
        /// <param name="index">The interface index to bind to, or 0 for none.</param>
        /// <remarks>
        /// Connections are opened in parallel and share one timeout.  Every socket
        /// is closed afterwards, so a port still connecting then counts as closed.
        /// </remarks>
        public static HashSet<int> OpenPorts(IPAddress peer, IPAddress source, int index, IEnumerable<int> ports, int timeout)
        {
            List<KeyValuePair<int, Task>> probes = new List<KeyValuePair<int, Task>>();
            // Sockets are tracked apart from the probes so one created just before Bind or
            // ConnectAsync throws is still closed.
            List<TcpClient> clients = new List<TcpClient>();
            try
            {
                // Distinct gives each port a single socket. With no ports, WhenAll completes at
                // once and the result is empty.
                foreach (int port in ports.Distinct())
                {
                    TcpClient socket = new TcpClient(peer.AddressFamily);
                    clients.Add(socket);
                    // This comes before ConnectAsync, as a socket's local end is fixed once it
                    // connects.
                    Discovery.Bind(socket.Client, source, index);
                    Task connect = socket.ConnectAsync(peer, port);
                    // Attached at once so a connect that fails after the timeout is still
                    // observed.
                    connect.ContinueWith(Quiet, TaskContinuationOptions.OnlyOnFaulted);
                    probes.Add(new KeyValuePair<int, Task>(port, connect));
                }
                // Wait returns false on timeout instead of throwing, leaving the late probes
                // uncounted.
                Task.WhenAll(probes.Select(OutcomeOf)).Wait(timeout);
                return new HashSet<int>(probes.Where(Ran).Select(Port));
            }
            finally
            {
                // Closing also ends connects still pending; those then fault and are observed
                // through Quiet.
                foreach (TcpClient socket in clients) socket.Close();
            }
        }

        /// <summary>
        /// The proxy authority <paramref name="proxy"/> would send
        /// <paramref name="target"/> through, or "" for connecting directly.
        /// </summary>
        public static string ProxyFor(IWebProxy proxy, Uri target)
        {
            if (proxy == null || proxy.IsBypassed(target)) return "";
            Uri routed = proxy.GetProxy(target);
            // GetProxy returns the target itself when no proxy applies. Authority keeps a
            // non-default port, e.g. "proxy:8080".
            return routed != null && routed != target ? routed.Authority : "";
        }

        /// <summary>
        /// The system proxy authority that reaching <paramref name="target"/> would
        /// go through, or "" for connecting directly.
        /// </summary>
        /// <remarks>
        /// Asked off the calling thread, since proxy detection can take seconds.
        /// A failure or a wait of more than two seconds reads as "direct".
        /// </remarks>
        public static string SystemProxy(Uri target)
        {
            Task<string> detection = Task.Run(() => ProxyFor(WebRequest.GetSystemWebProxy(), target));
            // Wait throws AggregateException when detection faults within the two seconds; a
            // slower detection is left running.
            try { return detection.Wait(2000) ? detection.Result : ""; }
            catch (AggregateException) { return ""; }
        }

        /// <summary>
        /// Why this link cannot carry the connection, or "" when it can.
        /// </summary>
        /// <remarks>
        /// A link-local IPv6 address with a scope cannot be written as a URL
        /// authority.  When another interface is routed, the packets leave through
        /// the wrong adapter.  A proxy cannot reach a directly cabled device.
        /// </remarks>
        public static string Blocker(bool linkLocal, bool routedHere, string proxy, bool web)
        {
            // Checks run in order link-local, route, proxy, and the proxy matters only for web
            // links. Proxy must be non-null, "" for none.
            if (linkLocal) return web
                ? L.T("浏览器不支持带网卡编号的 IPv6 链路本地地址", "browsers cannot use an IPv6 link-local address with an adapter number")
                : L.T("IPv6 链路本地地址需要限定网卡", "an IPv6 link-local address needs a fixed adapter");
            if (!routedHere) return L.T("Windows 会把这个地址发往其他网卡（如 VPN 或 Wi-Fi）", "Windows would send this address through another adapter (such as VPN or Wi-Fi)");
            if (web && proxy.Length > 0) return L.F("系统代理 {0} 会接管这个地址，经代理无法访问直连设备", "the system proxy {0} would take this address, and a directly cabled device cannot be reached through it", proxy);
            return "";
        }

        /// <summary>
        /// The host as it appears in a URL: an IPv6 address is bracketed and
        /// loses its scope id, which URL syntax does not allow.
        /// </summary>
        public static string UrlHost(IPAddress peer)
        {
            if (peer.AddressFamily != AddressFamily.InterNetworkV6) return peer.ToString();

            string text = peer.ToString();
            // The scope suffix is cut, e.g. "fe80::1%12" becomes "[fe80::1]".
            int scope = text.IndexOf('%');
            return "[" + (scope < 0 ? text : text.Substring(0, scope)) + "]";
        }

        /// <summary>
        /// Host is inserted as given, so an IPv6 address must already be bracketed.
        /// </summary>
        public static string WebUrl(string host, int port)
        {
            return port == Https ? "https://" + host + "/"
                 : port == Http  ? "http://" + host + "/"
                 : "http://" + host + ":" + port + "/";
        }

        // ------------------------------------------------------------------
        // Locating clients by full path; "" when none is found.

        private static string SystemTool(params string[] parts)
        {
            // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64, and
            // Sysnative reaches the 64-bit directory.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32");
            return Path.Combine(new[] { root }.Concat(parts).ToArray());
        }

        private static string AppPath(string name)
        {
            // The per-user registration is checked first and wins. Its default value is the path,
            // quotes removed; unreadable keys are skipped.
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name))
                    {
                        if (key != null && key.GetValue("") is string) return ((string)key.GetValue("")).Trim('"');
                    }
                }
                catch (Exception) { }
            }
            return "";
        }

        private static IEnumerable<string> OnPath(string name)
        {
            // Empty and quoted entries are handled, %VAR% is expanded, and entries with invalid
            // path characters are dropped. Results are produced lazily.
            foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                string candidate;
                try
                {
                    candidate = directory.Trim().Trim('"').Length == 0
                        ? null : Path.Combine(Environment.ExpandEnvironmentVariables(directory.Trim().Trim('"')), name);
                }
                catch (ArgumentException) { candidate = null; }
                if (candidate != null) yield return candidate;
            }
        }

        private static string FirstExisting(IEnumerable<string> candidates)
        {
            foreach (string candidate in candidates)
            {
                // "" is skipped, and an unreadable path counts as absent.
                try { if (candidate.Length > 0 && File.Exists(candidate)) return candidate; }
                catch (Exception) { }
            }
            return "";
        }

        public static string FindPutty()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Order is preference. ProgramW6432 reaches the 64-bit Program Files when a 32-bit
            // process's ProgramFiles points to the x86 folder.
            return FirstExisting(new[] {
                AppPath("putty.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PuTTY", "putty.exe"),
                Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? "", "PuTTY", "putty.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "PuTTY", "putty.exe"),
                Path.Combine(local, "Programs", "PuTTY", "putty.exe")
            }.Concat(OnPath("putty.exe")));
        }

        public static string FindSsh()
        {
            return FirstExisting(new[] { SystemTool("OpenSSH", "ssh.exe") }.Concat(OnPath("ssh.exe")));
        }

        public static string FindTelnet()
        {
            return FirstExisting(new[] { SystemTool("telnet.exe") });
        }

        public static string Shell()
        {
            return FirstExisting(new[] { SystemTool("cmd.exe") }.Concat(
                new[] { Environment.GetEnvironmentVariable("ComSpec") ?? "" }));
        }

        /// <summary>What to say when no client can be found.</summary>
        public static string MissingClient(bool telnet)
        {
            return telnet
                ? L.T(
"没有找到 Telnet 客户端（PuTTY 或 Windows 自带的 telnet.exe）。\r\n\r\n" +
"启用 Windows 自带的 Telnet 客户端，任选一种：\r\n" +
"1. 打开“控制面板 → 程序 → 启用或关闭 Windows 功能”，勾选“Telnet Client”，点确定。\r\n" +
"2. 以管理员身份打开命令提示符，运行：dism /online /Enable-Feature /FeatureName:TelnetClient\r\n\r\n" +
"也可以安装 PuTTY。完成后再点“打开 Telnet”。",
"No Telnet client was found (PuTTY or the telnet.exe built into Windows).\r\n\r\n" +
"Turn on the Windows Telnet client in either way:\r\n" +
"1. Open \"Control Panel → Programs → Turn Windows features on or off\", tick \"Telnet Client\" and click OK.\r\n" +
"2. Open a Command Prompt as administrator and run: dism /online /Enable-Feature /FeatureName:TelnetClient\r\n\r\n" +
"You can also install PuTTY. Then click \"Open Telnet\" again.")
                : L.T(
"没有找到 SSH 客户端（PuTTY 或 Windows 自带的 ssh.exe）。\r\n\r\n" +
"在“设置 → 应用 → 可选功能”中添加“OpenSSH 客户端”，或安装 PuTTY，完成后再点“打开 SSH”。",
"No SSH client was found (PuTTY or the ssh.exe built into Windows).\r\n\r\n" +
"Add \"OpenSSH Client\" under \"Settings → Apps → Optional features\", or install PuTTY, then click \"Open SSH\" again.");
        }

        /// <summary>
        /// Whether a value can safely be interpolated into a command line.
        /// </summary>
        /// <remarks>
        /// Two layers: CreateProcess tokenizes args (C runtime rules) and the
        /// cmd /c string is then re-parsed by cmd (&amp;, &lt;, &gt;, |), so the
        /// filter rejects whitespace, quotes and the characters cmd treats specially.
        /// </remarks>
        public static bool ValidUser(string user)
        {
            // Null reads as "" and fails the 1 to 64 length rule.
            return Regex.IsMatch(user ?? "", @"^[^\s""'&|<>^%]{1,64}$");
        }

        /// <summary>
        /// How to open a terminal session, as [file, arguments], or null when no
        /// client can be built safely.
        /// </summary>
        /// <remarks>
        /// PuTTY is preferred.  Otherwise cmd /s /c runs the client and pauses
        /// afterwards so the reason an ended session gives stays visible.  OpenSSH
        /// is told to also accept the older key exchange and host key algorithms.
        /// </remarks>
        public static string[] TerminalCommand(bool telnet, string host, int port, string user,
            string putty, string ssh, string telnetExe, string shell)
        {
            // PuTTY is given no user name, so the user needs no validation on this path.
            if (putty.Length > 0)
                return new[] { putty, (telnet ? "-telnet " : "-ssh ") + host + " -P " + port };
            if (shell.Length == 0) return null;

            // Telnet always pauses; ssh pauses only when it exits with an error.
            if (telnet)
                return telnetExe.Length == 0 ? null : new[] { shell,
                    "/s /c \"\"" + telnetExe + "\" " + host + " " + port + " & pause\"" };

            // Only the ssh command line carries the user, so only it is validated.
            if (ssh.Length == 0 || !ValidUser(user)) return null;
            // With /s, cmd strips just the outermost quote pair, leaving the client path quoted,
            // as in /s /c ""ssh.exe" ... || pause".
            return new[] { shell, "/s /c \"\"" + ssh +
                "\" -o KexAlgorithms=+diffie-hellman-group14-sha1 -o HostKeyAlgorithms=+ssh-rsa -p " +
                port + " -l " + user + " " + host + " || pause\"" };
        }
    }
}
