using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BmcKit
{
    // IPv4 arithmetic on 32-bit numbers in host order (192.168.0.1 is 0xC0A80001). Every function
    // throws ArgumentException for input it cannot use; the dialogs catch it and show the text.
    public static class IPv4Tools
    {
        /// <summary>
        /// Dotted decimal only: four parts of one to three digits, each 0–255, without leading zeros.
        /// Integer, hex, octal or shortened forms that other parsers accept are refused.
        /// </summary>
        public static uint Number(string ip)
        {
            string[] parts = (ip ?? "").Trim().Split('.');
            uint value = 0;
            if (parts.Length != 4) throw Bad(ip);
            foreach (string part in parts)
            {
                int n;
                if (part.Length == 0 || part.Length > 3 || (part.Length > 1 && part[0] == '0') || !part.All(c => c >= '0' && c <= '9')
                    || !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n > 255) throw Bad(ip);
                value = value << 8 | (uint)n;
            }
            return value;
        }

        static ArgumentException Bad(string ip)
        {
            return new ArgumentException(L.F("“{0}”不是有效的 IPv4 地址（应为 4 段 0–255 的数字，如 192.168.70.1）。", "\"{0}\" is not a valid IPv4 address (four numbers 0–255, such as 192.168.70.1).", ip ?? ""));
        }

        public static string Text(uint value)
        {
            return (value >> 24) + "." + (value >> 16 & 255) + "." + (value >> 8 & 255) + "." + (value & 255);
        }

        /// <summary>
        /// A mask is ones followed by zeros; an empty text is refused rather than read as a default.
        /// </summary>
        public static uint Mask(string mask)
        {
            if (string.IsNullOrWhiteSpace(mask)) throw new ArgumentException(L.T("请填写子网掩码，如 255.255.255.0。", "Enter a subnet mask, such as 255.255.255.0."));
            uint value = Number(mask), hosts = ~value;
            // The host part plus one is a power of two only when the ones are contiguous.
            if ((hosts & (hosts + 1)) != 0) throw new ArgumentException(L.F("“{0}”不是有效的子网掩码（1 必须连续，如 255.255.255.0）。", "\"{0}\" is not a valid subnet mask (the ones must be contiguous, such as 255.255.255.0).", mask));
            return value;
        }

        public static bool Same(string ip1, string ip2, string mask)
        {
            uint m = Mask(mask);
            return (Number(ip1) & m) == (Number(ip2) & m);
        }

        /// <summary>
        /// Two subnets overlap when they agree under the shorter of the two masks.
        /// </summary>
        public static bool Overlap(string ip1, string mask1, string ip2, string mask2)
        {
            uint m = Mask(mask1) & Mask(mask2);
            return (Number(ip1) & m) == (Number(ip2) & m);
        }

        /// <summary>
        /// Reads "a.b.c.d/nn" or "a.b.c.d / m.m.m.m" and returns the network number and the mask.
        /// The subnet must hold at least two hosts (the laptop and the BMC), so /31 and /32 are
        /// refused.
        /// </summary>
        public static KeyValuePair<uint, uint> ParseSubnet(string text)
        {
            string[] parts = (text ?? "").Split('/');
            if (parts.Length != 2) throw new ArgumentException(L.F("“{0}”不是网段格式，请写成 192.168.70.0/24 或 192.168.70.0 / 255.255.255.0。", "\"{0}\" is not a subnet; write 192.168.70.0/24 or 192.168.70.0 / 255.255.255.0.", text ?? ""));
            string right = parts[1].Trim();
            uint mask;
            int prefix;
            if (right.Contains(".")) mask = Mask(right);
            else if (right.Length > 0 && right.Length <= 2 && right.All(c => c >= '0' && c <= '9') && (prefix = int.Parse(right, CultureInfo.InvariantCulture)) <= 32)
                mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
            else throw new ArgumentException(L.F("网段前缀“/{0}”无效，应为 /1 到 /30。", "The prefix \"/{0}\" is not valid; use /1 to /30.", right));
            if (mask == 0 || ~mask < 3) throw new ArgumentException(L.T("网段需容纳本机和 BMC 两个地址，掩码请在 /1 到 /30（255.255.255.252）之间。", "The subnet must hold the laptop and the BMC: use a mask from /1 to /30 (255.255.255.252)."));
            return new KeyValuePair<uint, uint>(Number(parts[0]) & mask, mask);
        }

        public static string SubnetText(uint network, uint mask)
        {
            return Text(network) + " / " + Text(mask);
        }

        /// <summary>
        /// A free laptop address near localIp: downwards first, then upwards, never the network or
        /// broadcast address. localIp itself counts as taken.
        /// </summary>
        public static string Suggest(string localIp, string mask, IEnumerable<string> taken)
        {
            uint m = Mask(mask), local = Number(localIp), network = local & m, broadcast = network | ~m;
            var used = new HashSet<uint>(taken.Select(Number)) { local };
            for (uint ip = local - 1; ip > network && ip < broadcast; ip--) if (!used.Contains(ip)) return Text(ip);
            for (uint ip = local + 1; ip < broadcast && ip > network; ip++) if (!used.Contains(ip)) return Text(ip);
            throw new InvalidOperationException(L.T("此网段已没有空闲地址。", "No free address is left in this subnet."));
        }

        /// <summary>
        /// The laptop address offered next to a BMC: .200 in the BMC's own /24 and upwards from
        /// there, skipping the BMC and the addresses in locals. Where .200 falls outside the
        /// subnet (a narrow mask) or nothing above it is free, the nearest free host to the BMC is
        /// used, first below it, then above.
        /// </summary>
        public static string SuggestLocal(string peerIp, string mask, IEnumerable<string> locals)
        {
            uint m = Mask(mask), peer = Number(peerIp), network = peer & m, broadcast = network | ~m;
            var used = new HashSet<uint> { peer };
            foreach (string x in locals) { uint n; if (TryNumber(x, out n)) used.Add(n); }
            uint start = (peer & 0xFFFFFF00u) | 200;
            for (uint ip = start; ip > network && ip < broadcast; ip++) if (!used.Contains(ip)) return Text(ip);
            for (uint step = 1; step < ~m; step++)
            {
                if (peer - step > network && peer - step < peer && !used.Contains(peer - step)) return Text(peer - step);
                if (peer + step < broadcast && peer + step > peer && !used.Contains(peer + step)) return Text(peer + step);
            }
            throw new InvalidOperationException(L.T("此网段已没有空闲地址。", "No free address is left in this subnet."));
        }

        // Local addresses include IPv6 ones; only dotted IPv4 entries can collide.
        static bool TryNumber(string ip, out uint value)
        {
            try { value = Number(ip); return true; }
            catch (ArgumentException) { value = 0; return false; }
        }

        /// <summary>
        /// Both addresses must be distinct usable hosts of one subnet under mask: not the network
        /// or broadcast address, not 0.x, loopback, multicast or reserved.
        /// </summary>
        public static void ValidatePair(string localIp, string peerIp, string mask)
        {
            uint m = Mask(mask), local = Number(localIp), peer = Number(peerIp);
            if (~m < 3) throw new ArgumentException(L.T("掩码太小，网段里放不下本机和 BMC 两个地址；请用 255.255.255.252 或更大的网段。", "The mask leaves no room for both the laptop and the BMC; use 255.255.255.252 or a larger subnet."));
            if (local == peer) throw new ArgumentException(L.T("本机地址和 BMC 地址不能相同。", "The laptop and BMC addresses must differ."));
            if ((local & m) != (peer & m)) throw new ArgumentException(L.T("本机地址和 BMC 地址不在同一网段（按所填掩码）。", "The laptop and BMC addresses are not in the same subnet under this mask."));
            foreach (uint ip in new[] { local, peer })
            {
                uint host = ip & ~m, first = ip >> 24;
                if (host == 0 || host == ~m) throw new ArgumentException(L.F("{0} 是网段的网络地址或广播地址，不能分配给设备。", "{0} is the network or broadcast address of the subnet and cannot be given to a device.", Text(ip)));
                if (first == 0 || first == 127 || first >= 224) throw new ArgumentException(L.F("{0} 不是可用的单播地址。", "{0} is not a usable unicast address.", Text(ip)));
            }
        }
    }
}
