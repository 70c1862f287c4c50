/*
 * A small single-client DHCP server for one adapter. DhcpService owns a UDP 67 socket and a
 * background receive loop that hands each accepted datagram to DhcpEngine.Process. Any reply
 * payload is sent through ScopedDatagram, pinned to the chosen adapter, after which the engine is
 * told it was sent and Event is raised. DhcpRequest.Parse validates and decodes the client packet,
 * and the engine filters it against local, allowed and locked MACs, picks OFFER, ACK or NAK and
 * builds the reply bytes. Lease state is shared between the receive thread and callers under Sync,
 * and Validate must pass inside Start before the port is bound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit
{
    static class AutomationEscapeHelper
    {
        public static string Escape(string value)
        {
            // The backtick is doubled first so that the backticks added before [, ], * and ? are
            // not doubled again; for example a[1]* becomes a`[1`]`*.
            return value.Replace("`", "``").Replace("[", "`[").Replace("]", "`]").Replace("*", "`*").Replace("?", "`?");
        }
    }
    //dhcp is a binary DHCP codec and lease state.
    public class DhcpRequest
    {
        /// <summary>
        /// Raw keeps the whole request so Build can copy its transaction bytes and hardware address
        /// into the reply.
        /// </summary>
        public byte[] Raw;
        public byte[] ClientId;
        public string Mac, Requested, Server, Current, ClientKey;
        public int Type;
        public ushort Flags;

        public static DhcpRequest Parse(byte[] b)
        {
            // Accepts only a 240 to 4096 byte Ethernet request with zero hops, the DHCP magic
            // cookie at offset 236 and a zero relay-agent address, so relayed packets are dropped.
            if (b.Length < 240 || b.Length > 4096 || b[0] != 1 || b[1] != 1 || b[2] != 6 || b[3] != 0 || b[236] != 99 || b[237] != 130 || b[238] != 83 || b[239] != 99 || b.Skip(24).Take(4).Any(x => x != 0)) return null;
            var r = new DhcpRequest { Raw = b, Mac = string.Join(":", b.Skip(28).Take(6).Select(x => x.ToString("X2"))), Current = new IPAddress(b.Skip(12).Take(4).ToArray()).ToString(), Flags = (ushort)((b[10] << 8) | b[11]) };
            // Hardware addresses with the multicast bit set, or all zero, are refused.
            if ((b[28] & 1) != 0 || b.Skip(28).Take(6).All(x => x == 0)) return null;
            r.ClientKey = r.Mac; int p = 240; var opts = new HashSet<int>();
            while (p < b.Length)
            {
                // Option 0 is padding with no length byte and 255 ends the list; a list that
                // reaches the end of the packet without 255 is still accepted.
                int o = b[p++]; if (o == 255) break; if (o == 0) continue;
                // A missing length byte, an option running past the end, or a repeated option code
                // invalidates the whole packet.
                if (p >= b.Length) return null; int l = b[p++]; if (p + l > b.Length || !opts.Add(o)) return null;
                if (o == 53) { if (l != 1) return null; r.Type = b[p]; }
                if ((o == 50 || o == 54) && l != 4) return null;
                if (o == 50) r.Requested = new IPAddress(b.Skip(p).Take(4).ToArray()).ToString(); if (o == 54) r.Server = new IPAddress(b.Skip(p).Take(4).ToArray()).ToString();
                // A valid client identifier becomes ClientKey as dash-separated hex, so a lock in
                // Process then follows both the MAC and this identifier.
                if (o == 61) { if (l < 2) return null; r.ClientId = b.Skip(p).Take(l).ToArray(); r.ClientKey = BitConverter.ToString(r.ClientId); }
                p += l;
            }
            // A packet without option 53 leaves Type at 0 and is dropped.
            return r.Type == 0 ? null : r;
        }
    }
    public class DhcpReply { public byte[] Payload; public string Destination, Mac, Ip, Message; public int Type; }
    // The option 53 codes a reply carries in DhcpReply.Type.
    public enum DhcpMessageType { OFFER = 2, DECLINE = 4, ACK = 5, NAK = 6 }
    public class DhcpEngine
    {
        /// <summary>
        /// A fresh engine with this one's settings and none of its lease state (lock, decline,
        /// sent ack), so every start of the service begins unbound.
        /// </summary>
        public DhcpEngine ToConfiguration()
        {
            // LocalMacs gets its own set, so later changes to either engine's set do not reach the
            // other.
            return new DhcpEngine { ServerIp = ServerIp, ClientIp = ClientIp, Mask = Mask, AllowedMac = AllowedMac, LeaseSeconds = LeaseSeconds, LocalMacs = new HashSet<string>(LocalMacs) };
        }
        /// <summary>
        /// LockedMac and LockedKey stay empty until the first client is served; from then on only
        /// that MAC with that key is answered until it releases.
        /// </summary>
        public string ServerIp, ClientIp, Mask, AllowedMac = "", LockedMac = "", LockedKey = "";
        public int LeaseSeconds = 3600;
        public HashSet<string> LocalMacs = new HashSet<string>();
        /// <summary>
        /// Declined silences offers and acks for the rest of this engine's life; AckSent is set
        /// only once an ACK has actually gone out.
        /// </summary>
        public bool Declined, AckSent;
        /// <summary>
        /// When set, asked with the client MAC before the first lock; true means the address is
        /// already in use.
        /// </summary>
        public Func<string, bool> Conflicts;
        public readonly object Sync = new object();
        public void Validate()
        {
            IPv4Tools.ValidatePair(ServerIp, ClientIp, Mask);
            uint server = IPv4Tools.Number(ServerIp), prefix = server >> 24 == 10 ? 0xFF000000u : server >> 20 == (0xAC1u | 0 << 8) ? 0xFFF00000u : server >> 16 == 0xC0A8u ? 0xFFFF0000u : 0;
            if (prefix == 0 || (IPv4Tools.Mask(Mask) & prefix) != prefix) throw new ArgumentException(L.T("DHCP 服务请使用私有地址网段：192.168.x.x、10.x.x.x 或 172.16.x.x–172.31.x.x，掩码常用 255.255.255.0。", "Use a private subnet for the DHCP server: 192.168.x.x, 10.x.x.x or 172.16.x.x–172.31.x.x; the usual mask is 255.255.255.0."));
            if (LeaseSeconds < 120 || LeaseSeconds > 86400) throw new ArgumentException(L.T("租约需在 120 秒至 24 小时范围内。", "The lease must be between 120 s and 24 h."));
            // Process compares AllowedMac with the parsed Mac by plain string equality, so it is
            // normalized here.
            AllowedMac = Decoder.NormalizeMac(AllowedMac);
        }
        public DhcpReply Process(byte[] packet)
        {
            lock (Sync)
            {
                // Requests from the host's own adapters are ignored.
                var r = DhcpRequest.Parse(packet); if (r == null || LocalMacs.Contains(r.Mac)) return null;
                if ((AllowedMac.Length > 0 && r.Mac != AllowedMac) || (LockedMac.Length > 0 && (r.Mac != LockedMac || r.ClientKey != LockedKey))) return null;
                // A server identifier naming another address means the client chose a different
                // server.
                if (r.Server != null && r.Server != ServerIp) return null;
                if (r.Type == (int)DhcpMessageType.DECLINE)
                {
                    // Only a decline naming this server, ClientIp and the locked client counts;
                    // the returned reply has no Payload, so the service reports it but sends
                    // nothing.
                    if (r.Server == ServerIp && r.Requested == ClientIp && LockedMac == r.Mac)
                    {
                        Declined = true; AckSent = false;
                        return new DhcpReply { Type = (int)DhcpMessageType.DECLINE, Mac = r.Mac, Ip = ClientIp, Message = "客户端报告 DHCP 地址冲突。请停止服务并更换 BMC 分配地址。" };
                    }
                    return null;
                }
                // A release (type 7) from the locked client for ClientIp clears the lock, so
                // another client may be served next; nothing is sent.
                if (r.Type == 7) { if (r.Server == ServerIp && r.Current == ClientIp && LockedMac == r.Mac) { LockedMac = LockedKey = ""; AckSent = false; } return null; }
                // Only discover (1) and request (3) are answered, and neither is answered once
                // declined.
                if (Declined || (r.Type != 1 && r.Type != 3)) return null;
                // A discover must come from a client with no address that names no server.
                if (r.Type == 1 && (r.Current != "0.0.0.0" || r.Server != null)) return null;
                // The asked-for address is option 50, else a nonzero ciaddr; a request with
                // neither is dropped.
                var req = r.Requested ?? (r.Current == "0.0.0.0" ? null : r.Current); if (r.Type == 3 && req == null) return null;
                if (LockedMac.Length == 0)
                {
                    // The first client is locked only after the conflict check; a hit sets
                    // Declined and the engine stays silent until replaced.
                    if (Conflicts != null && Conflicts(r.Mac)) { Declined = true; return new DhcpReply { Type = (int)DhcpMessageType.DECLINE, Mac = r.Mac, Ip = ClientIp, Message = "ARP 检查发现分配地址被另一 MAC 使用。请更换 DHCP 地址。" }; }
                    LockedMac = r.Mac; LockedKey = r.ClientKey;
                }
                // A request for any address other than ClientIp is refused.
                int type = r.Type == 1 ? (int)DhcpMessageType.OFFER : (req == ClientIp ? (int)DhcpMessageType.ACK : (int)DhcpMessageType.NAK);
                var response = Build(r, type);
                // NAKs and replies to clients with no address go to the broadcast address, others
                // to the client's ciaddr. Example: a fresh client's discover gets a broadcast
                // OFFER, and its request for ClientIp then gets an ACK.
                return new DhcpReply { Payload = response, Type = type, Mac = r.Mac, Ip = type == (int)DhcpMessageType.NAK ? "" : ClientIp, Destination = type == (int)DhcpMessageType.NAK || r.Current == "0.0.0.0" ? "255.255.255.255" : r.Current, Message = type == (int)DhcpMessageType.OFFER ? "已发送 DHCP OFFER" : type == (int)DhcpMessageType.ACK ? "已发送 DHCP ACK" : "已发送 DHCP NAK；等待客户端重新请求" };
            }
        }
        /// <summary>
        /// Called only after a successful send, so a failed send leaves AckSent unchanged.
        /// </summary>
        public void Sent(DhcpReply reply) { lock (Sync) if (reply.Type == (int)DhcpMessageType.ACK) AckSent = true; }
        byte[] Build(DhcpRequest r, int type)
        {
            var response = new List<byte>(new byte[240]); response[0] = 2; response[1] = 1; response[2] = 6;
            // Copies transaction id, seconds and flags from the request; hops stays zero.
            for (int i = 4; i < 12; i++) response[i] = r.Raw[i];
            // Non-NAK replies echo ciaddr and carry ClientIp in yiaddr; a NAK leaves both zero and
            // sets the broadcast flag over the copied flags.
            if (type != (int)DhcpMessageType.NAK) { Copy(response, 12, IPAddress.Parse(r.Current).GetAddressBytes()); Copy(response, 16, IPAddress.Parse(ClientIp).GetAddressBytes()); }
            else { response[10] = 0x80; response[11] = 0; }
            // Copies the 16-byte client hardware address field unchanged.
            for (int i = 28; i < 44; i++) response[i] = r.Raw[i];
            response[236] = 99; response[237] = 130; response[238] = 83; response[239] = 99;
            Option(response, 53, new[] { (byte)type }); Option(response, 54, IPAddress.Parse(ServerIp).GetAddressBytes());
            if (r.ClientId != null) Option(response, 61, r.ClientId);
            if (type != (int)DhcpMessageType.NAK)
            {
                // Renewal falls at half the lease and rebinding at seven eighths: 3600 s gives
                // 1800 and 3150.
                Option(response, 1, IPAddress.Parse(Mask).GetAddressBytes()); Option(response, 51, Big(LeaseSeconds)); Option(response, 58, Big(LeaseSeconds / 2)); Option(response, 59, Big(LeaseSeconds * 7 / 8));
                Option(response, 28, IPAddress.Parse(IPv4Tools.Text((IPv4Tools.Number(ServerIp) & IPv4Tools.Mask(Mask)) | ~IPv4Tools.Mask(Mask))).GetAddressBytes());
            }
            // End option, then zero padding up to at least 300 bytes.
            response.Add(255); while (response.Count < 300) response.Add(0);
            return response.ToArray();
        }
        /// <summary>
        /// Big-endian four-byte encoding for the time options.
        /// </summary>
        static byte[] Big(int n) { return new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }; }
        static void Copy(List<byte> b, int p, byte[] data) { for (int i = 0; i < data.Length; i++) b[p + i] = data[i]; }
        /// <summary>
        /// Appends after the fixed header with a one-byte length, so data must stay under 256
        /// bytes.
        /// </summary>
        static void Option(List<byte> b, int code, byte[] data) { b.Add((byte)code); b.Add((byte)data.Length); b.AddRange(data); }
    }
    public static class ScopedDatagram
    {
        struct Buf { public uint Length; public IntPtr Data; }
        /// <summary>
        /// Managed layouts of WSABUF and WSAMSG as passed to WSASendMsg.
        /// </summary>
        struct Msg { public IntPtr Address; public int AddressLength; public IntPtr Buffers; public uint BufferCount; public Buf Control; public uint Flags; }
        [DllImport("ws2_32.dll", SetLastError = true)] static extern int WSASendMsg(IntPtr socket, ref Msg message, uint flags, out uint sent, IntPtr overlapped, IntPtr completion);
        public static void Send(Socket socket, byte[] bytes, IPAddress source, int index, IPEndPoint destination)
        {
            IntPtr pdu = IntPtr.Zero, info = IntPtr.Zero, control = IntPtr.Zero, address = IntPtr.Zero;
            try
            {
                pdu = Marshal.AllocHGlobal(bytes.Length); Marshal.Copy(bytes, 0, pdu, bytes.Length);
                // A sockaddr_in: family 2, port big-endian at bytes 2 and 3, address at byte 4,
                // the rest zero.
                var sa = new byte[16]; sa[0] = 2; sa[2] = (byte)(destination.Port >> 8); sa[3] = (byte)destination.Port;
                Buffer.BlockCopy(destination.Address.GetAddressBytes(), 0, sa, 4, 4);
                address = Marshal.AllocHGlobal(16); Marshal.Copy(sa, 0, address, 16);
                info = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Buf)));
                Marshal.StructureToPtr(new Buf { Length = (uint)bytes.Length, Data = pdu }, info, false);
                // The control message is a pointer-sized length, a zero level and type 19, then
                // source address and interface index; on 64-bit the data offset is 16 and total
                // 24, on 32-bit 12 and 20.
                int offset = IntPtr.Size + 8, total = offset + 8; var cdata = new byte[total];
                if (IntPtr.Size == 8) Buffer.BlockCopy(BitConverter.GetBytes((ulong)total), 0, cdata, 0, 8); else Buffer.BlockCopy(BitConverter.GetBytes(total), 0, cdata, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(19), 0, cdata, IntPtr.Size + 4, 4);
                Buffer.BlockCopy(source.GetAddressBytes(), 0, cdata, offset, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(index), 0, cdata, offset + 4, 4);
                control = Marshal.AllocHGlobal(total); Marshal.Copy(cdata, 0, control, total);
                var message = new Msg { Address = address, AddressLength = 16, Buffers = info, BufferCount = 1, Control = new Buf { Length = (uint)total, Data = control } };
                uint sent; int rc = WSASendMsg(socket.Handle, ref message, 0, out sent, IntPtr.Zero, IntPtr.Zero);
                if (rc != 0) throw new SocketException(Marshal.GetLastWin32Error());
                // A short send is treated as failure rather than left for the client to time out.
                if (sent != bytes.Length) throw new IOException(L.T("DHCP 报文未完整发送。", "The DHCP packet was not sent completely."));
            }
            finally { if (pdu != IntPtr.Zero) Marshal.FreeHGlobal(pdu); if (info != IntPtr.Zero) Marshal.FreeHGlobal(info); if (control != IntPtr.Zero) Marshal.FreeHGlobal(control); if (address != IntPtr.Zero) Marshal.FreeHGlobal(address); }
        }
    }
    public class DhcpService : IDisposable
    {
        [DllImport("iphlpapi.dll")] static extern uint SendARP(uint destination, uint source, byte[] mac, ref uint length);
        Socket socket; Task worker; volatile bool stopping;
        public DhcpEngine Engine; public AdapterInfo Adapter; public Action<DhcpReply> Event; public Action<string> Log;
        public bool Running { get { return socket != null && !stopping; } }
        /// <summary>
        /// Accepts only packets that arrived on the selected interface from port 68 and were not
        /// truncated; a selected index of 0 or less rejects everything.
        /// </summary>
        public static bool AcceptPacket(int incoming, int selected, int port, SocketFlags flags) { return selected > 0 && incoming == selected && port == 68 && (flags & SocketFlags.Truncated) == 0; }
        public static bool AddressConflict(string ip, string server, string clientMac)
        {
            byte[] mac = new byte[6]; uint length = 6;
            // The address bytes are reinterpreted directly, keeping network byte order in memory.
            // No ARP answer counts as no conflict, and an answer from clientMac itself is not a
            // conflict.
            uint status = SendARP(BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes(), 0), BitConverter.ToUInt32(IPAddress.Parse(server).GetAddressBytes(), 0), mac, ref length);
            return status == 0 && length == 6 && Decoder.NormalizeMac(BitConverter.ToString(mac)) != clientMac;
        }
        public void Start(AdapterInfo adapter, DhcpEngine engine)
        {
            // Validation runs before binding, so bad settings never hold the port.
            if (Running) throw new InvalidOperationException(L.T("DHCP 服务已启动。", "The DHCP server is already running.")); engine.Validate(); Adapter = adapter; Engine = engine; stopping = false;
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The one-second timeout lets the loop notice stopping, and packet information
            // supplies the arrival interface for AcceptPacket.
            try { s.ExclusiveAddressUse = true; s.EnableBroadcast = true; s.ReceiveTimeout = 1000; s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true); s.Bind(new IPEndPoint(IPAddress.Any, 67)); }
            catch { s.Dispose(); throw new InvalidOperationException(L.T("无法占用 UDP 67；可能已有 DHCP/网络共享服务或被策略限制。未停止其他服务。", "UDP 67 cannot be used; another DHCP / Internet sharing service may hold it, or a policy blocks it. No other service was stopped.")); }
            socket = s;
            worker = Task.Run(delegate
            {
                // Matches the largest packet Parse accepts.
                var buffer = new byte[4096];
                while (!stopping)
                {
                    try
                    {
                        EndPoint remote = new IPEndPoint(IPAddress.Any, 0); var flags = SocketFlags.None; IPPacketInformation info;
                        int length = s.ReceiveMessageFrom(buffer, 0, buffer.Length, ref flags, ref remote, out info);
                        if (!AcceptPacket(info.Interface, adapter.Ipv4Index, ((IPEndPoint)remote).Port, flags)) continue;
                        // The request keeps its bytes as Raw while the receive buffer is reused,
                        // so each packet gets its own copy.
                        var packet = new byte[length]; Buffer.BlockCopy(buffer, 0, packet, 0, length);
                        var reply = engine.Process(packet); if (reply == null) continue;
                        // Replies without a payload, such as declines, are only passed to Event.
                        if (reply.Payload != null) { ScopedDatagram.Send(s, reply.Payload, IPAddress.Parse(engine.ServerIp), adapter.Ipv4Index, new IPEndPoint(IPAddress.Parse(reply.Destination), 68)); engine.Sent(reply); }
                        if (Event != null) Event(reply);
                    }
                    catch (SocketException ex) { if (!stopping && ex.SocketErrorCode != SocketError.TimedOut && Log != null) Log(L.F("DHCP 网络错误：{0}", "DHCP network error: {0}", ex.Message)); }
                    catch (ObjectDisposedException) { break; }
                    // A failure that comes back at once waits as long as a receive timeout, so it cannot flood the log.
                    catch (Exception ex) { if (!stopping && Log != null) Log(L.F("DHCP 处理失败：{0}", "DHCP handling failed: {0}", ex.Message)); if (!stopping) System.Threading.Thread.Sleep(1000); }
                }
            });
        }
        /// <summary>
        /// Closing the socket ends a blocked receive with ObjectDisposedException, then the worker
        /// is given up to 2.5 s to finish.
        /// </summary>
        public void Dispose() { stopping = true; var s = socket; socket = null; if (s != null) s.Dispose(); if (worker != null) { worker.Wait(2500); worker = null; } }
    }
}
