using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BmcKit
{
    /// <summary>
    /// Read-only identification of a device on the link: an RMCP presence ping, the Redfish
    /// service root and certificate over HTTPS, else the web page over plain HTTP. Nothing is
    /// logged in to and no credentials are sent. Every socket leaves through the selected
    /// adapter (Discovery.Bind), so a same-subnet address on another adapter is never used.
    /// </summary>
    public static class Identify
    {
        /// <summary>The ports probed; settable so a test can point them at its own listeners.</summary>
        public static int HttpsPort = 443, HttpPort = 80, RmcpPort = 623;
        /// <summary>Milliseconds allowed for each connect and each read.</summary>
        const int Wait = 3000;
        const int RmcpWait = 1500;
        /// <summary>A reply is read up to this size; a service root or a login page is far smaller.</summary>
        const int MaxBytes = 256 * 1024;
        static int lastTag;

        public sealed class HttpResult
        {
            public int Status;
            public string Server;
            public string Location;
            public string Body;
        }

        /// <summary>
        /// The identification hints the device gives, each as "label：value". A probe the device
        /// does not answer adds nothing; failing to bind to the adapter throws.
        /// </summary>
        public static List<string> Run(IPAddress peer, IPAddress local, int index, CancellationToken token)
        {
            var hints = new List<string>();
            string pong = Rmcp(peer, local, index, token);
            if (pong.Length > 0) hints.Add("RMCP：" + pong);
            string subject;
            HttpResult root = Ask(peer, local, index, HttpsPort, true, "/redfish/v1/", token, out subject);
            if (root != null)
            {
                // Redfish is served over HTTPS only, so plain HTTP is read just for the page.
                string redfish = root.Status == 200 ? ParseRedfish(root.Body) : "";
                if (redfish.Length > 0) hints.Add("Redfish：" + redfish);
                string certificate = CertificateText(subject);
                if (certificate.Length > 0) hints.Add("证书：" + certificate);
                Page(peer, local, index, HttpsPort, true, token, hints);
            }
            else Page(peer, local, index, HttpPort, false, token, hints);
            return hints;
        }

        // The start page's title and web server; a redirect within the site is followed once,
        // as BMC start pages usually forward to their login page.
        static void Page(IPAddress peer, IPAddress local, int index, int port, bool https, CancellationToken token, List<string> hints)
        {
            string subject;
            HttpResult page = Ask(peer, local, index, port, https, "/", token, out subject);
            if (page == null) return;
            string server = page.Server;
            if (page.Status >= 300 && page.Status < 400 && page.Location != null && page.Location.StartsWith("/") && !page.Location.StartsWith("//"))
                page = Ask(peer, local, index, port, https, page.Location, token, out subject) ?? page;
            string title = ParseTitle(page.Body);
            if (title.Length > 0) hints.Add("网页标题：" + title);
            server = string.IsNullOrEmpty(server) ? page.Server : server;
            if (!string.IsNullOrEmpty(server)) hints.Add("网页服务：" + server);
        }

        /// <summary>
        /// One GET without credentials through the adapter with index <paramref name="index"/>.
        /// Throws when the device does not answer or answers with something other than HTTP.
        /// </summary>
        public static HttpResult Get(IPAddress peer, IPAddress local, int index, int port, bool https, string path, CancellationToken token)
        {
            string subject;
            using (Socket socket = Open(peer, local, index, SocketType.Stream, ProtocolType.Tcp))
                return Exchange(socket, peer, port, https, path, token, out subject);
        }

        // Get for Run: a device that is silent, refuses or does not speak HTTP gives null. Binding
        // and cancellation still throw, since they say nothing about the device.
        static HttpResult Ask(IPAddress peer, IPAddress local, int index, int port, bool https, string path, CancellationToken token, out string subject)
        {
            subject = null;
            using (Socket socket = Open(peer, local, index, SocketType.Stream, ProtocolType.Tcp))
            {
                try { return Exchange(socket, peer, port, https, path, token, out subject); }
                catch (Exception ex) when (!token.IsCancellationRequested && (ex is SocketException || ex is IOException || ex is TimeoutException || ex is InvalidDataException || ex is AuthenticationException))
                {
                    return null;
                }
            }
        }

        static Socket Open(IPAddress peer, IPAddress local, int index, SocketType type, ProtocolType protocol)
        {
            var socket = new Socket(peer.AddressFamily, type, protocol);
            try { Discovery.Bind(socket, local, index); }
            catch { socket.Close(); throw; }
            socket.SendTimeout = socket.ReceiveTimeout = Wait;
            return socket;
        }

        static HttpResult Exchange(Socket socket, IPAddress peer, int port, bool https, string path, CancellationToken token, out string subject)
        {
            string seen = null;
            // Cancelling closes the socket, which ends any connect or read in progress.
            using (token.Register(socket.Close))
            {
                try
                {
                    IAsyncResult connecting = socket.BeginConnect(new IPEndPoint(peer, port), null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(Wait)) throw new TimeoutException(L.T("设备没有在限定时间内接受连接。", "The device did not accept the connection in time."));
                    socket.EndConnect(connecting);
                    // The address without its IPv6 scope, as a Host header carries it.
                    string host = peer.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + new IPAddress(peer.GetAddressBytes()) + "]" : peer.ToString();
                    using (var network = new NetworkStream(socket, false))
                    using (Stream stream = https ? (Stream)new SslStream(network, true, (s, certificate, chain, errors) =>
                    {
                        // Self-signed certificates are the rule on a BMC. Nothing secret is sent,
                        // so the certificate is only read, for its names.
                        seen = certificate == null ? null : certificate.Subject;
                        return true;
                    }) : network)
                    {
                        if (https) ((SslStream)stream).AuthenticateAsClient(new IPAddress(peer.GetAddressBytes()).ToString(), null, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                        bool standard = port == (https ? 443 : 80);
                        byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + host + (standard ? "" : ":" + port) +
                            "\r\nUser-Agent: BMCKit\r\nAccept: */*\r\nConnection: close\r\n\r\n");
                        stream.Write(request, 0, request.Length);
                        var raw = new MemoryStream();
                        var buffer = new byte[8192];
                        var result = new HttpResult();
                        int n;
                        // Reading stops at the end of the message, at the end of the connection, or
                        // at MaxBytes, whichever comes first.
                        while (raw.Length < MaxBytes && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            raw.Write(buffer, 0, n);
                            if (Read(raw.GetBuffer(), (int)raw.Length, result)) break;
                        }
                        if (raw.Length == 0) throw new IOException(L.T("设备关闭了连接，没有回应。", "The device closed the connection without a reply."));
                        Read(raw.GetBuffer(), (int)raw.Length, result);
                        if (result.Body == null) throw new InvalidDataException(L.T("回应不完整。", "The reply is incomplete."));
                        subject = seen;
                        return result;
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
            }
        }

        /// <summary>
        /// Parses a whole HTTP response: status, Server, Location and the body, chunked or not.
        /// Anything that is not an HTTP response throws InvalidDataException.
        /// </summary>
        public static void Parse(byte[] raw, HttpResult result)
        {
            Read(raw, raw.Length, result);
            if (result.Body == null) throw new InvalidDataException(L.T("回应不完整。", "The reply is incomplete."));
        }

        // Fills result from raw[0..length) as far as it goes and says whether the message is
        // complete. Body stays null until the headers are in.
        static bool Read(byte[] raw, int length, HttpResult result)
        {
            string start = Encoding.ASCII.GetString(raw, 0, Math.Min(5, length));
            if (!"HTTP/".StartsWith(start, StringComparison.Ordinal)) throw new InvalidDataException(L.T("回应不是 HTTP。", "The reply is not HTTP."));
            int end = Find(raw, 0, length, "\r\n\r\n");
            if (end < 0) return false;
            string[] lines = Encoding.GetEncoding("ISO-8859-1").GetString(raw, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Match status = Regex.Match(lines[0], @"^HTTP/\d\.\d (\d{3})");
            if (!status.Success) throw new InvalidDataException(L.T("回应不是 HTTP。", "The reply is not HTTP."));
            result.Status = int.Parse(status.Groups[1].Value);
            bool chunked = false;
            long size = -1;
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim().ToLowerInvariant(), value = line.Substring(colon + 1).Trim();
                if (name == "server") result.Server = value;
                else if (name == "location") result.Location = value;
                else if (name == "transfer-encoding") chunked = value.ToLowerInvariant().Contains("chunked");
                else if (name == "content-length") long.TryParse(value, out size);
            }
            int p = end + 4;
            var body = new MemoryStream();
            bool complete;
            if (chunked)
            {
                complete = false;
                while (true)
                {
                    int eol = Find(raw, p, length, "\r\n");
                    if (eol < 0) break;
                    // Chunk extensions after ";" are ignored.
                    string hex = Encoding.ASCII.GetString(raw, p, eol - p).Split(';')[0].Trim();
                    int chunk;
                    if (!int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out chunk) || chunk < 0)
                        throw new InvalidDataException(L.T("分块长度无效。", "Invalid chunk length."));
                    if (chunk == 0) { complete = true; break; }
                    int data = eol + 2;
                    if (data + chunk > length) { body.Write(raw, data, length - data); break; }
                    body.Write(raw, data, chunk);
                    p = data + chunk + 2;
                }
            }
            else
            {
                int available = length - p;
                int take = size >= 0 ? (int)Math.Min(size, available) : available;
                body.Write(raw, p, take);
                complete = size >= 0 && available >= size;
            }
            result.Body = Encoding.UTF8.GetString(body.ToArray());
            return complete;
        }

        static int Find(byte[] raw, int from, int length, string text)
        {
            byte[] pattern = Encoding.ASCII.GetBytes(text);
            for (int i = from; i + pattern.Length <= length; i++)
            {
                int k = 0;
                while (k < pattern.Length && raw[i + k] == pattern[k]) k++;
                if (k == pattern.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// "Vendor Product（Redfish version）" from a Redfish service root; the Oem key names the
        /// maker when Vendor is missing (older services). Anything else gives "".
        /// </summary>
        public static string ParseRedfish(string json)
        {
            Dictionary<string, object> root;
            try { root = new JavaScriptSerializer().DeserializeObject(json ?? "") as Dictionary<string, object>; }
            catch (ArgumentException) { return ""; }
            catch (InvalidOperationException) { return ""; }
            object version;
            if (root == null || !root.TryGetValue("RedfishVersion", out version) || !(version is string)) return "";
            Func<string, string> text = key => { object v; return root.TryGetValue(key, out v) && v is string ? ((string)v).Trim() : ""; };
            string name = string.Join(" ", new[] { text("Vendor"), text("Product") }.Where(x => x.Length > 0));
            object oem;
            if (name.Length == 0 && root.TryGetValue("Oem", out oem) && oem is Dictionary<string, object> && ((Dictionary<string, object>)oem).Count > 0)
                name = ((Dictionary<string, object>)oem).Keys.First();
            if (name.Length == 0) name = "服务根可读取";
            return name + "（Redfish " + version + "）";
        }

        /// <summary>The page title, entities decoded and white space folded; "" without one.</summary>
        public static string ParseTitle(string html)
        {
            Match m = Regex.Match(html ?? "", @"<title(?:\s[^>]*)?>(.*?)</title\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? Regex.Replace(WebUtility.HtmlDecode(m.Groups[1].Value), @"\s+", " ").Trim() : "";
        }

        /// <summary>
        /// "Organization / common name" from a certificate subject; a quoted value is kept whole.
        /// </summary>
        public static string CertificateText(string subject)
        {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(subject ?? "", @"(?:^|,)\s*([A-Za-z0-9.]+)\s*=\s*(""(?:[^""]|"""")*""|[^,]*)"))
            {
                string value = m.Groups[2].Value.Trim();
                if (value.Length >= 2 && value[0] == '"') value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                if (!names.ContainsKey(m.Groups[1].Value)) names[m.Groups[1].Value] = value;
            }
            string o, cn;
            names.TryGetValue("O", out o);
            names.TryGetValue("CN", out cn);
            return string.Join(" / ", new[] { o, cn }.Where(x => !string.IsNullOrEmpty(x)));
        }

        /// <summary>
        /// An ASF presence ping: RMCP header (version 6, no acknowledgement, class ASF), the ASF
        /// enterprise number 4542, message type 80h, the tag, reserved, data length 0.
        /// </summary>
        public static byte[] PresencePing(int tag)
        {
            return new byte[] { 6, 0, 255, 6, 0, 0, 17, 190, 128, (byte)tag, 0, 0 };
        }

        // IANA enterprise numbers of server makers, as a pong reports them.
        static readonly Dictionary<uint, string> Enterprises = new Dictionary<uint, string>
        {
            { 2, "IBM" }, { 9, "Cisco" }, { 11, "HPE" }, { 42, "Sun" }, { 343, "Intel" }, { 674, "Dell" },
            { 2011, "Huawei" }, { 10876, "Supermicro" }, { 19046, "Lenovo" }, { 20301, "IBM" },
        };

        /// <summary>
        /// What a presence pong with the given tag says: IPMI supported or not, with the maker's
        /// enterprise number when it names one; "有回应" for a pong without data; "" for anything
        /// that is not the pong to this ping.
        /// </summary>
        public static string ParsePong(byte[] pong, int length, int tag)
        {
            if (pong == null || length < 12 || length > pong.Length) return "";
            if (pong[0] != 6 || pong[3] != 6 || Be32(pong, 4) != 4542 || pong[8] != 0x40 || pong[9] != (byte)tag) return "";
            if (length < 28 || pong[11] < 16) return "有回应";
            uint enterprise = Be32(pong, 12);
            string text = (pong[20] & 0x80) != 0 ? "支持 IPMI" : "有回应，未声明 IPMI";
            // 4542 is the ASF number itself, meaning no maker-specific extensions.
            if (enterprise != 0 && enterprise != 4542)
            {
                string name;
                text += "（IANA 企业号 " + enterprise + (Enterprises.TryGetValue(enterprise, out name) ? " " + name : "") + "）";
            }
            return text;
        }

        static uint Be32(byte[] b, int p) { return (uint)(b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3]); }

        // The presence ping and its pong; "" when nothing answers in time.
        static string Rmcp(IPAddress peer, IPAddress local, int index, CancellationToken token)
        {
            int tag = (Interlocked.Increment(ref lastTag) & 0x7fffffff) % 255;
            using (Socket socket = Open(peer, local, index, SocketType.Dgram, ProtocolType.Udp))
            using (token.Register(socket.Close))
            {
                try
                {
                    socket.SendTo(PresencePing(tag), new IPEndPoint(peer, RmcpPort));
                    var buffer = new byte[512];
                    DateTime until = DateTime.UtcNow.AddMilliseconds(RmcpWait);
                    while (true)
                    {
                        int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0) return "";
                        socket.ReceiveTimeout = left;
                        EndPoint from = new IPEndPoint(peer.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
                        int n = socket.ReceiveFrom(buffer, ref from);
                        // Only the peer's own answer counts.
                        if (!((IPEndPoint)from).Address.GetAddressBytes().SequenceEqual(peer.GetAddressBytes())) continue;
                        string text = ParsePong(buffer, n, tag);
                        if (text.Length > 0) return text;
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                // A timeout, or the port reported closed, is silence.
                catch (SocketException) { return ""; }
            }
        }
    }
}
