/*
 * Runs a fixed set of self-checks on adapter classification, provider-GUID key matching and
 * adapter sorting, and returns a report of the checks that passed. Each check goes through the
 * pass helper, which throws on the first failure, so a returned report always lists every check as
 * passed. The classify helper reduces each AdapterClassifier.Classify result to its nullable
 * Physical flag: true means physical, false means virtual and null means unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BmcKit
{
    public static class AdapterTests
    {
        public static string Run()
        {
            var results = new List<string>();
            // A failing check throws at once and stops Run, so results only ever holds PASS lines,
            // and the caller sees the failed check's name in the exception message.
            Action<bool, string> pass = delegate (bool ok, string name) { if (!ok) throw new Exception("FAIL: " + name); results.Add("PASS: " + name); };
            Func<AdapterEvidence, string, bool?> classify = delegate (AdapterEvidence e, string description) { return AdapterClassifier.Classify(e, description).Physical; };
            // A comparison with false or true on the nullable result fails when Classify returns
            // null, so these checks need a definite verdict and not just a result that is not
            // physical.
            pass(classify(new AdapterEvidence { LegacyPhysical = true, HardwareInterface = false, Virtual = false }, "Netease UU TAP-Win32 Adapter V9.21") == false, "UU TAP remains virtual even when legacy physical is true and modern virtual is false");
            pass(classify(new AdapterEvidence { LegacyPhysical = true, Virtual = true, HardwareInterface = true }, "Ethernet") == false, "virtual evidence overrides conflicting positive hardware flags");
            pass(classify(new AdapterEvidence { LegacyPhysical = true, HardwareInterface = false }, "Ethernet") == false, "non-hardware interface overrides misleading physical flag without name heuristics");
            string[] descriptions = new[] { "QMTAP Adapter V9", "Netease UU TAP-Win32 Adapter V9.21", "Hyper-V Virtual Ethernet Adapter", "Karing TUN Network Adapter Tunnel", "Wintun Userspace Tunnel", "WireGuard Tunnel", "TAP-Windows Adapter V9", "VMware Virtual Ethernet Adapter for VMnet8", "VirtualBox Host-Only Ethernet Adapter", "Red Hat VirtIO Ethernet Adapter", "ZeroTier One", "Npcap Loopback Adapter" };
            // Each description is paired with LegacyPhysical = true alone, which the plain
            // Ethernet check below expects to stay null, so a false here can only come from the
            // description.
            foreach (string description in descriptions) pass(classify(new AdapterEvidence { LegacyPhysical = true }, description) == false, "legacy-provider fallback rejects " + description);
            string[] pnpIds = new[] { "ROOT\\NET\\0000", "root\\vms_mp\\0001", "SWD\\WINTUN\\{123}", "VMBUS\\{123}", "PCI\\VEN_15AD&DEV_07B0", "PCI\\VEN_1AF4&DEV_1000", "PCI\\VEN_80EE&DEV_CAFE" };
            // The same pattern applies to device paths: the description is fixed at Ethernet, so
            // only the PnpId can turn the verdict to false.
            foreach (string pnpId in pnpIds) pass(classify(new AdapterEvidence { LegacyPhysical = true, PnpId = pnpId }, "Ethernet") == false, "device-path fallback rejects virtual bus " + pnpId);
            pass(classify(new AdapterEvidence { LegacyPhysical = true, Service = "tap0901" }, "Ethernet") == false, "driver-service evidence survives generic adapter description");
            pass(classify(new AdapterEvidence { HardwareInterface = true, Virtual = false, PnpId = "PCI\\VEN_8086&DEV_15B8" }, "Intel(R) Ethernet Connection I219-V") == true, "real PCI Ethernet preserved");
            pass(classify(new AdapterEvidence { LegacyPhysical = true, PnpId = "USB\\VID_0BDA&PID_8153" }, "Realtek USB GbE Family Controller") == true, "real USB Ethernet recognized with legacy provider only");
            pass(classify(new AdapterEvidence { LegacyPhysical = true, PnpId = "PCI\\VEN_10EC&DEV_8168" }, "Realtek PCIe GbE Family Controller") == true, "real PCI Ethernet recognized with legacy provider only");
            pass(classify(new AdapterEvidence { LegacyPhysical = true }, "Ethernet") == null, "legacy physical true alone stays unknown");
            pass(classify(new AdapterEvidence { Virtual = false }, "Ethernet") == null, "virtual false alone does not establish physical hardware");
            // Null evidence stands for both providers being unavailable, which leaves the
            // description alone to decide the verdict.
            pass(classify(null, "Ethernet") == null, "missing providers leave generic device unconfirmed");
            pass(classify(null, "Hyper-V Virtual Ethernet Adapter") == false, "virtual driver remains identifiable with both providers unavailable");
            pass(classify(new AdapterEvidence { LegacyPhysical = true, PnpId = "ROOT\\UNKNOWN\\0000" }, "Ethernet") == null, "unrecognized root device stays unknown");
            pass(classify(new AdapterEvidence { LegacyPhysical = false }, "Ethernet") == false, "explicit legacy non-physical result retained");
            // Only the description and the evidence reach Classify, and the Name is set on the
            // info object but never passed in, so this check rests on HardwareInterface = true
            // with an Intel description.
            var custom = new AdapterInfo { Name = "VPN 测试专用 Virtual LAN", Description = "Intel Ethernet", Physical = classify(new AdapterEvidence { HardwareInterface = true }, "Intel Ethernet") };
            pass(custom.Physical == true, "custom connection name does not misclassify real hardware");
            pass(AdapterClassifier.Key("{F5BE0698-C10E-4BAE-B952-20274DB5EA2E}") == AdapterClassifier.Key("f5be0698-c10e-4bae-b952-20274db5ea2e"), "provider GUID matching ignores case and braces");
            // The two physical entries have different State values, and the expected string puts
            // PCI before USB and both of them ahead of the null and false entries.
            var adapters = new AdapterInfo[] { new AdapterInfo { Name = "virtual", Physical = false, State = "已连接" }, new AdapterInfo { Name = "unknown", Physical = null }, new AdapterInfo { Name = "USB", Physical = true, State = "未连接" }, new AdapterInfo { Name = "PCI", Physical = true, State = "已连接" } };
            var sorted = Backend.SortAdapters(adapters);
            pass(string.Join(",", sorted.Select(a => a.Name)) == "PCI,USB,unknown,virtual", "physical adapters remain ahead of unknown and virtual interfaces");
            // Lines are joined with CRLF and a final CRLF is appended, so the report ends with a
            // line break.
            return string.Join("\r\n", results) + "\r\n";
        }
    }
}
