/*
 * Runs a loopback HTTP server on a port the OS picks, handling one connection at a time on a
 * background thread. Each request is read until its headers and declared body have arrived, then
 * stored in Requests. It is answered with the current Reply, whose headers get Content-Length and
 * Connection: close appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BmcKit
{
    // 测试替身:用真实 Socket 实现一个最小 HTTP 服务器,既能返回预设响应,
    // 也能把收到的原始请求记录下来以供断言。
    internal sealed class MockHttpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port; the Port property reads back the one actually
        /// bound.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Thread thread;
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Must hold a blank line separating headers from body; the default answers 500 with an
        /// empty body.
        /// </summary>
        public volatile string Reply = "HTTP/1.1 500 Internal Server Error\r\n\r\n";

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public MockHttpServer()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        stream.ReadTimeout = 5000;
                        List<byte> raw = new List<byte>();
                        byte[] buf = new byte[4096];
                        int contentLength = -1, headerEnd = -1;
                        // While headerEnd is -1 the loop keeps reading; afterwards it stops once
                        // headerEnd + contentLength bytes are in, e.g. headers ending at 120 with
                        // Content-Length 30 stop at 150.
                        while (headerEnd < 0 || raw.Count < headerEnd + contentLength)
                        {
                            int n = stream.Read(buf, 0, buf.Length);
                            // The client closed its side, so whatever arrived is recorded as is.
                            if (n <= 0) break;
                            raw.AddRange(buf.Take(n));
                            if (headerEnd < 0)
                            {
                                // Decodes the whole buffer again on every read, so a header
                                // terminator split across reads is still found.
                                string head = Encoding.ASCII.GetString(raw.ToArray());
                                int p = head.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                                if (p >= 0)
                                {
                                    headerEnd = p + 4;
                                    Match m = Regex.Match(head.Substring(0, p), @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase);
                                    // Without a Content-Length header, no body is awaited.
                                    contentLength = m.Success ? int.Parse(m.Groups[1].Value) : 0;
                                }
                            }
                        }
                        lock (Requests) Requests.Add(Encoding.UTF8.GetString(raw.ToArray()));
                        // Reads the volatile field once so head and body come from the same
                        // string.
                        string reply = Reply;
                        int sep = reply.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        byte[] body = Encoding.UTF8.GetBytes(reply.Substring(sep + 4));
                        // Content-Length is the UTF-8 byte count of the body, not its character
                        // count.
                        byte[] replyHead = Encoding.UTF8.GetBytes(reply.Substring(0, sep) + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(replyHead, 0, replyHead.Length);
                        stream.Write(body, 0, body.Length);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stopping the listener makes the pending AcceptTcpClient throw, and the empty catch lets
        /// the server thread end.
        /// </summary>
        public void Dispose() { listener.Stop(); }
    }
}
