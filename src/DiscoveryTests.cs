using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BmcKit
{
    /// <summary>
    /// Checks Discovery against this machine's loopback interface: scoping a peer address,
    /// choosing the laptop address to talk from, and binding a socket to the adapter. The first
    /// failed check throws, so the returned log holds only passes.
    /// </summary>
    public static class DiscoveryTests
    {
        static void Check(bool ok, string name, List<string> log)
        {
            if (!ok) throw new Exception("FAIL: " + name);
            log.Add("PASS: " + name);
        }

        // Passes only when the action throws an exception of type T.
        static void Reject<T>(Action action, string name, List<string> log) where T : Exception
        {
            Exception thrown = null;
            try { action(); }
            catch (Exception ex) { thrown = ex; }
            Check(thrown is T, name, log);
        }

        public static string Run()
        {
            // The address checks come first; the socket check after them needs Windows' per-interface
            // socket option.
            return Pure() + Bound();
        }

        // The loopback interface as the program describes an adapter.
        static AdapterInfo Loopback()
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            return new AdapterInfo
            {
                Name = nic.Name, Id = nic.Id, Kind = nic.NetworkInterfaceType,
                Mac = Decoder.NormalizeMac(nic.GetPhysicalAddress().ToString()),
                Ipv4Index = nic.GetIPProperties().GetIPv4Properties().Index,
            };
        }

        public static string Pure()
        {
            var log = new List<string>();

            Check(Discovery.ScopedAddress("192.168.0.120", 0).Equals(IPAddress.Parse("192.168.0.120")) &&
                Discovery.ScopedAddress("2001:db8::1", 0).ScopeId == 0,
                "IPv4 and global IPv6 peers are used as given, without an interface index", log);
            Check(Discovery.ScopedAddress("fe80::1234", 7).ScopeId == 7, "a link-local IPv6 peer is scoped to the adapter", log);
            Reject<InvalidOperationException>(() => Discovery.ScopedAddress("fe80::1234", 0),
                "a link-local IPv6 peer is refused when the adapter has no IPv6 index", log);

            AdapterInfo lo = Loopback();
            Check(Discovery.LocalSource(lo, IPAddress.Parse("127.0.0.2")).Equals(IPAddress.Loopback) &&
                Discovery.CanReach(lo, "127.0.0.2"),
                "the laptop address in the peer's subnet is the source", log);
            Reject<NoLocalAddressException>(() => Discovery.LocalSource(lo, IPAddress.Parse("10.1.2.3")),
                "a peer outside every subnet of the adapter has no source address", log);
            Check(!Discovery.CanReach(lo, "10.1.2.3"), "a peer outside the adapter's subnets is not reachable", log);
            // The same interface Id with another MAC stands for a card that was swapped.
            var swapped = new AdapterInfo { Id = lo.Id, Mac = "02:00:00:00:00:99" };
            var gone = new AdapterInfo { Id = "{00000000-0000-0000-0000-000000000000}", Mac = lo.Mac };
            Check(Throws(() => Discovery.LocalSource(swapped, IPAddress.Parse("127.0.0.2"))) &&
                Throws(() => Discovery.LocalSource(gone, IPAddress.Parse("127.0.0.2"))) &&
                !Discovery.CanReach(swapped, "127.0.0.2"),
                "an adapter that was removed or changed its MAC is refused, not another one used", log);

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                Reject<ArgumentException>(() => Discovery.Bind(socket, IPAddress.Loopback, 0), "binding without an interface index is refused", log);
                Check(!socket.IsBound, "a refused bind leaves the socket unbound", log);
            }

            return string.Join("\r\n", log) + "\r\n";
        }

        // True when the adapter is refused as removed or changed; a missing source address would
        // be another answer.
        static bool Throws(Action action)
        {
            try { action(); return false; }
            catch (NoLocalAddressException) { return false; }
            catch (InvalidOperationException) { return true; }
        }

        public static string Bound()
        {
            var log = new List<string>();
            AdapterInfo lo = Loopback();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    Discovery.Bind(client, IPAddress.Loopback, lo.Ipv4Index);
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    using (Socket accepted = listener.AcceptSocket())
                        Check(((IPEndPoint)accepted.RemoteEndPoint).Equals(client.LocalEndPoint),
                            "a socket bound to the adapter connects from the chosen source address", log);
                }
            }
            finally { listener.Stop(); }
            return string.Join("\r\n", log) + "\r\n";
        }
    }
}
