using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace BmcKit
{
    /// <summary>
    /// What Windows says about one adapter. Each value stays null when its provider has no
    /// answer: LegacyPhysical comes from Win32_NetworkAdapter.PhysicalAdapter, HardwareInterface
    /// and Virtual from MSFT_NetAdapter, PnpId and Service from either.
    /// </summary>
    public class AdapterEvidence
    {
        public bool? LegacyPhysical;
        public bool? HardwareInterface;
        public bool? Virtual;
        public string PnpId;
        public string Service;
    }

    /// <summary>
    /// Decides whether an adapter is physical hardware (true), known virtual (false) or
    /// undecided (null). Every virtual indicator outranks every hardware one, and the
    /// connection name plays no part.
    /// </summary>
    public static class AdapterClassifier
    {
        // Driver descriptions of tunnel, VPN, virtual-machine and capture adapters.
        static readonly Regex VirtualDescription = new Regex(@"tap\b|tap-|\btun\b|tunnel|wintun|wireguard|zerotier|hyper-v|virtual|vmware|virtio|vpn|loopback|npcap|isatap|teredo|6to4|wan miniport|tailscale", RegexOptions.IgnoreCase);
        // Driver services of the same adapters (TAP-Windows tap0901, ZeroTier zttap, VMware vmnet
        // and vmxnet, VirtualBox vbox*, Hyper-V netvsc, VirtIO netkvm).
        static readonly Regex VirtualService = new Regex(@"^(tap|tun|wintun|wireguard|zttap|vmnet|vmx|vbox|netvsc|netkvm|npcap|vms_mp)", RegexOptions.IgnoreCase);
        // Software-enumerated devices and the Hyper-V guest bus; other ROOT devices are not
        // known to be virtual.
        static readonly Regex VirtualPath = new Regex(@"^(SWD|VMBUS)\\|^ROOT\\(NET|VMS_MP|VMS_VSMP)\\", RegexOptions.IgnoreCase);
        // PCI vendors of emulated cards: VMware, Red Hat VirtIO, VirtualBox, Microsoft Hyper-V, Xen.
        static readonly Regex VirtualVendor = new Regex(@"^PCI\\VEN_(15AD|1AF4|80EE|1414|5853)&", RegexOptions.IgnoreCase);
        static readonly Regex HardwareBus = new Regex(@"^(PCI|USB)\\", RegexOptions.IgnoreCase);

        public static AdapterInfo Classify(AdapterEvidence evidence, string description)
        {
            var e = evidence ?? new AdapterEvidence();
            string pnp = e.PnpId ?? "", reason;
            bool? physical;
            if (e.Virtual == true) { physical = false; reason = "系统标记为虚拟接口"; }
            else if (e.HardwareInterface == false) { physical = false; reason = "系统标记为非硬件接口"; }
            else if (VirtualPath.IsMatch(pnp)) { physical = false; reason = "软件或虚拟设备路径"; }
            else if (VirtualVendor.IsMatch(pnp)) { physical = false; reason = "虚拟机网络设备"; }
            else if (VirtualDescription.IsMatch(description ?? "") || VirtualService.IsMatch(e.Service ?? "")) { physical = false; reason = "虚拟网卡 / TAP / TUN 驱动"; }
            else if (e.LegacyPhysical == false) { physical = false; reason = "系统标记为非物理设备"; }
            else if (e.HardwareInterface == true) { physical = true; reason = "系统确认硬件接口"; }
            // The legacy flag alone also calls many virtual drivers physical, so it counts only
            // together with a PCI or USB device path.
            else if (e.LegacyPhysical == true && HardwareBus.IsMatch(pnp)) { physical = true; reason = "硬件总线与设备属性一致"; }
            else { physical = null; reason = "缺少可确认的硬件信息"; }
            return new AdapterInfo { Description = description, Physical = physical, ClassificationReason = reason };
        }

        /// <summary>
        /// One spelling of an adapter GUID for matching the providers with NetworkInterface.Id:
        /// no braces, upper case.
        /// </summary>
        public static string Key(string guid)
        {
            return (guid ?? "").Trim().Trim('{', '}').ToUpperInvariant();
        }
    }

    public partial class Backend
    {
        public static bool IsAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// This machine's adapters, classified and sorted. Loopback and tunnel pseudo-interfaces
        /// are not adapters a cable can go into, so they are left out.
        /// </summary>
        public static List<AdapterInfo> Adapters()
        {
            Dictionary<string, AdapterEvidence> evidence = Evidence();
            var list = new List<AdapterInfo>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                AdapterEvidence found;
                evidence.TryGetValue(AdapterClassifier.Key(n.Id), out found);
                AdapterInfo a = AdapterClassifier.Classify(found, n.Description);
                a.Name = n.Name;
                a.Id = n.Id;
                a.Kind = n.NetworkInterfaceType;
                a.Mac = Decoder.NormalizeMac(n.GetPhysicalAddress().ToString());
                a.State = n.OperationalStatus == OperationalStatus.Up ? "已连接" : "未连接";
                IPInterfaceProperties ip = n.GetIPProperties();
                a.Ipv4Index = Index(() => ip.GetIPv4Properties().Index);
                a.IfIndex = Index(() => ip.GetIPv6Properties().Index);
                list.Add(a);
            }
            return SortAdapters(list);
        }

        /// <summary>
        /// An adapter without that protocol has no index: Windows throws
        /// NetworkInformationException, and a runtime that cannot say throws its own. Either way
        /// the index is 0, which every caller reads as "not available".
        /// </summary>
        static int Index(Func<int> read)
        {
            try { return read(); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// The Windows adapter evidence keyed by AdapterClassifier.Key of the adapter GUID. A
        /// provider that cannot be queried (WMI missing, stopped or refused) adds nothing, and the
        /// classifier then decides from the description alone.
        /// </summary>
        static Dictionary<string, AdapterEvidence> Evidence()
        {
            var found = new Dictionary<string, AdapterEvidence>();
            Func<object, AdapterEvidence> entry = guid =>
            {
                string key = AdapterClassifier.Key(guid as string);
                AdapterEvidence e;
                if (!found.TryGetValue(key, out e)) found[key] = e = new AdapterEvidence();
                return e;
            };
            try
            {
                using (var search = new ManagementObjectSearcher(new ManagementScope(@"root\StandardCimv2"), new ObjectQuery("SELECT InterfaceGuid, HardwareInterface, Virtual, PnPDeviceID FROM MSFT_NetAdapter")))
                    foreach (ManagementBaseObject o in search.Get())
                        using (o)
                        {
                            AdapterEvidence e = entry(o["InterfaceGuid"]);
                            e.HardwareInterface = o["HardwareInterface"] as bool?;
                            e.Virtual = o["Virtual"] as bool?;
                            e.PnpId = e.PnpId ?? o["PnPDeviceID"] as string;
                        }
            }
            catch (Exception) { }
            try
            {
                using (var search = new ManagementObjectSearcher("SELECT GUID, PhysicalAdapter, PNPDeviceID, ServiceName FROM Win32_NetworkAdapter WHERE GUID IS NOT NULL"))
                    foreach (ManagementBaseObject o in search.Get())
                        using (o)
                        {
                            AdapterEvidence e = entry(o["GUID"]);
                            e.LegacyPhysical = o["PhysicalAdapter"] as bool?;
                            e.PnpId = e.PnpId ?? o["PNPDeviceID"] as string;
                            e.Service = o["ServiceName"] as string;
                        }
            }
            catch (Exception) { }
            return found;
        }

        /// <summary>
        /// Physical adapters first, then undecided, then virtual; connected before disconnected
        /// within each; otherwise the order given.
        /// </summary>
        public static List<AdapterInfo> SortAdapters(IEnumerable<AdapterInfo> adapters)
        {
            return adapters.OrderBy(a => a.Physical == true ? 0 : a.Physical == null ? 1 : 2)
                .ThenBy(a => a.State == "已连接" ? 0 : 1).ToList();
        }

        /// <summary>
        /// One command-line argument as Windows programs split it back: in double quotes, with
        /// embedded quotes escaped and the backslashes before a quote doubled.
        /// </summary>
        public static string Quote(string value)
        {
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes before a quote are doubled and the quote escaped; before anything
                // else they stay as they are.
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes sit before the closing quote, so they are doubled too.
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
