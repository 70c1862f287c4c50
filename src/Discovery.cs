/*
 * Finds a local address on a chosen adapter that can talk to a peer, binds sockets to that address
 * and interface, and resolves a peer's MAC through the native ResolveIpNetEntry2 call.
 * ScopedAddress attaches the IPv6 interface index to link-local peers. LocalSource then checks
 * that the live adapter still matches the stored one and picks a source address. CanReach runs
 * both steps and turns any InvalidOperationException, including NoLocalAddressException, into
 * false.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
namespace BmcKit
{
    public sealed class NoLocalAddressException : InvalidOperationException
    {
        public NoLocalAddressException(string message) : base(message) { }
    }
    public static class Discovery
    {
        private const SocketOptionName UnicastInterface = (SocketOptionName)31;
        private static bool IsIpv4(string value) { IPAddress a; return IPAddress.TryParse(value, out a) && a.AddressFamily == AddressFamily.InterNetwork; }
        public static IPAddress ScopedAddress(string value, int ipv6Index)
        {
            IPAddress address = IPAddress.Parse(value);
            // Only link-local IPv6 addresses get a scope, and other addresses are returned as
            // parsed; a malformed value makes Parse throw FormatException, which CanReach does not
            // catch.
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv6LinkLocal)
            {
                if (ipv6Index <= 0) throw new InvalidOperationException(L.T("所选网卡没有 IPv6 接口索引。", "The adapter has no IPv6 interface index."));
                address.ScopeId = ipv6Index;
            }
            return address;
        }
        public static IPAddress LocalSource(AdapterInfo a, IPAddress peer)
        {
            // SingleOrDefault throws InvalidOperationException when two interfaces share the Id,
            // and the MAC comparison is ordinal, so a.Mac must already be in NormalizeMac form.
            var live = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(n => n.Id.Equals(a.Id, StringComparison.OrdinalIgnoreCase));
            if (live == null || Decoder.NormalizeMac(live.GetPhysicalAddress().ToString()) != a.Mac) throw new InvalidOperationException(L.T("网卡已移除或身份已改变，请刷新。", "The adapter was removed or changed; refresh the adapters."));
            foreach (var local in live.GetIPProperties().UnicastAddresses)
            {
                if (local.Address.AddressFamily != peer.AddressFamily) continue;
                // For IPv6, the first address of the same family whose link-local status matches
                // the peer's is chosen, with no prefix check.
                if (peer.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    if (peer.IsIPv6LinkLocal != local.Address.IsIPv6LinkLocal) continue;
                    return local.Address;
                }
                // For IPv4, the local address must share the peer's subnet under its own mask, and
                // an ArgumentException from that check just skips the address.
                try { if (IPv4Tools.Same(peer.ToString(), local.Address.ToString(), local.IPv4Mask.ToString())) return local.Address; }
                catch (ArgumentException) { }
            }
            throw new NoLocalAddressException(L.T("所选网卡没有可通信的本机地址。IPv4 请先右键配置同网段 IP；IPv6 请检查网卡是否启用 IPv6。", "The adapter has no laptop address to talk from. For IPv4, add a same-subnet IP first (right-click); for IPv6, check that the adapter has IPv6 on."));
        }
        public static bool CanReach(AdapterInfo a, string ip) { try { LocalSource(a, ScopedAddress(ip, a.IfIndex)); return true; } catch (InvalidOperationException) { return false; } }
        [DllImport("iphlpapi.dll", EntryPoint = "ResolveIpNetEntry2")]
        private static extern uint ResolveIpNetEntry2(IntPtr row, IntPtr sourceAddress);
        public static void Bind(Socket socket, IPAddress source, int index)
        {
            if (index <= 0) throw new ArgumentException(L.T("接口索引无效。", "Invalid interface index."));
            bool ipv4 = source.AddressFamily == AddressFamily.InterNetwork;
            // For IPv4 the index is passed in network byte order, so on a little-endian host index
            // 5 becomes 0x05000000; for IPv6 it is passed as is.
            socket.SetSocketOption(ipv4 ? SocketOptionLevel.IP : SocketOptionLevel.IPv6, UnicastInterface, ipv4 ? IPAddress.HostToNetworkOrder(index) : index);
            socket.Bind(new IPEndPoint(source, 0));
        }
        public static string ResolveMac(AdapterInfo adapter, string peer, string local)
        {
            // row holds the 88-byte neighbour row and source the 28-byte source address.
            var row = Marshal.AllocHGlobal(88); var source = Marshal.AllocHGlobal(28);
            try
            {
                // AllocHGlobal memory is not zeroed, so both buffers are cleared first, and only
                // four address bytes are copied, so peer and local must be IPv4.
                Marshal.Copy(new byte[88], 0, row, 88); Marshal.Copy(new byte[28], 0, source, 28);
                Marshal.WriteInt16(row, 0, 2);
                Marshal.Copy(IPAddress.Parse(peer).GetAddressBytes(), 0, IntPtr.Add(row, 4), 4);
                Marshal.WriteInt32(row, 28, adapter.Ipv4Index);
                Marshal.WriteInt64(row, 32, (long)NativeAddresses.InterfaceLuid(adapter.Id));
                Marshal.WriteInt16(source, 0, 2);
                Marshal.Copy(IPAddress.Parse(local).GetAddressBytes(), 0, IntPtr.Add(source, 4), 4);
                uint code = ResolveIpNetEntry2(row, source);
                // These codes return an empty string, meaning no MAC was found, while any other
                // nonzero code throws; the finally block frees both buffers on every path.
                if (code == 67 || code == 1168 || code == 1231 || code == 1460) return "";
                if (code != 0) throw new Win32Exception((int)code);
                if (Marshal.ReadInt32(row, 72) != 6) return "";
                // BitConverter gives dash-separated hex, which is then normalized to the same MAC
                // form used elsewhere.
                var mac = new byte[6]; Marshal.Copy(IntPtr.Add(row, 40), mac, 0, 6);
                return Decoder.NormalizeMac(BitConverter.ToString(mac));
            }
            finally { Marshal.FreeHGlobal(row); Marshal.FreeHGlobal(source); }
        }
    }
}
