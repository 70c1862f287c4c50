using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace BmcKit
{
    // One IPv4 address of an adapter. Dynamic marks an address the adapter got from DHCP.
    public class SavedAddress
    {
        public string Ip;
        public string Mask;
        public bool Dynamic;
    }

    public class SavedGateway
    {
        public string Ip;
        public int Metric;
    }

    /// <summary>
    /// The adapter as it was before the program changed it, plus what the program changed. The same
    /// type holds a live snapshot. AliasMode: the original configuration stays and only the
    /// addresses in Added were put on (or original ones cleared); otherwise the adapter was set to
    /// AppliedIp / AppliedMask for the DHCP server. Expected lists the addresses the program left
    /// on the adapter; a normal exit restores only while they are unchanged. Removed lists the
    /// original addresses a clear took off.
    /// </summary>
    public class NetworkBackup
    {
        public string AdapterId = "";
        public string AdapterMac = "";
        public string AdapterName = "";
        public string AppliedIp = "";
        public string AppliedMask = "";
        public string FirewallRule = "";
        public int Index;
        public bool Dhcp;
        public bool AliasMode;
        public List<SavedAddress> Addresses = new List<SavedAddress>();
        public List<SavedAddress> Added = new List<SavedAddress>();
        public List<SavedAddress> Expected = new List<SavedAddress>();
        public List<SavedAddress> Removed = new List<SavedAddress>();
        public List<SavedGateway> Gateways = new List<SavedGateway>();
    }

    /// <summary>
    /// Changes the IPv4 configuration of one adapter at a time, always after writing a backup of the
    /// original to BackupDirectory (one XmlSerializer file per adapter, named by its interface GUID),
    /// and puts it back. While a manager holds changes it keeps BackupDirectory locked, so a second
    /// copy of the program cannot change adapters or clean up its firewall rule at the same time.
    /// Every outside effect goes through an override point when one is set: SnapshotOverride reads
    /// the adapter, AddressOverride adds or deletes one address, CommandOverride runs netsh or
    /// powershell, WaitOverride waits until a new address is usable.
    /// </summary>
    public class NetworkManager : IDisposable
    {
        // Rule names are the prefix plus 32 hex digits. Rules an earlier release recorded under its
        // old name are still recognised, so they can be removed.
        const string RulePrefix = "BMCKit-";
        static readonly Regex RuleName = new Regex("^(BMCKit|SolleMexAIIPKit)-[0-9a-f]{32}$");

        public string BackupDirectory = Path.Combine(AppStorage.Root, "NetworkBackup");
        public Func<AdapterInfo, NetworkBackup> SnapshotOverride;
        public Action<AdapterInfo, string, string, bool> AddressOverride;
        public Func<string, string, CommandResult> CommandOverride;
        public Action<AdapterInfo, string> WaitOverride;

        readonly HashSet<string> owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        FileStream ownerLock;

        /// <summary>
        /// Ids of the adapters this manager changed whose backup is still there.
        /// </summary>
        public IEnumerable<string> Owned { get { return owned.Where(id => File.Exists(BackupPath(id))).ToList(); } }

        #region Reading the adapters

        public NetworkBackup Snapshot(AdapterInfo adapter)
        {
            if (SnapshotOverride != null) return SnapshotOverride(adapter);
            NetworkInterface nic = Find(adapter.Ipv4Index);
            if (nic == null) throw new InvalidOperationException(L.F("找不到网卡“{0}”（接口 {1}），可能已拔出。", "Adapter \"{0}\" (interface {1}) was not found; it may be unplugged.", adapter.Name, adapter.Ipv4Index));
            IPInterfaceProperties p = nic.GetIPProperties();
            return new NetworkBackup
            {
                AdapterId = adapter.Id, AdapterMac = adapter.Mac, AdapterName = adapter.Name, Index = adapter.Ipv4Index,
                Dhcp = p.GetIPv4Properties().IsDhcpEnabled,
                Addresses = p.UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(x => new SavedAddress { Ip = x.Address.ToString(), Mask = x.IPv4Mask.ToString(), Dynamic = Origin(x) == PrefixOrigin.Dhcp }).ToList(),
                // NetworkInformation reports no gateway metric; 0 is Windows' automatic metric.
                Gateways = p.GatewayAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(x => new SavedGateway { Ip = x.Address.ToString(), Metric = 0 }).ToList()
            };
        }

        static NetworkInterface Find(int index)
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => Index(x) == index);
        }

        // An interface without IPv4 throws on GetIPv4Properties; it matches no index.
        static int Index(NetworkInterface nic)
        {
            try { return nic.GetIPProperties().GetIPv4Properties().Index; }
            catch (NetworkInformationException) { return -1; }
        }

        // Where the platform does not report how an address was assigned, it counts as manual.
        static PrefixOrigin Origin(UnicastIPAddressInformation address)
        {
            try { return address.PrefixOrigin; }
            catch (NotImplementedException) { return PrefixOrigin.Other; }
        }

        /// <summary>
        /// The IPv4 subnets of every other adapter, keyed by adapter name.
        /// </summary>
        public static List<KeyValuePair<string, SavedAddress>> OtherNetworks(AdapterInfo adapter)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback && Index(x) != adapter.Ipv4Index)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(u => new KeyValuePair<string, SavedAddress>(x.Name, new SavedAddress { Ip = u.Address.ToString(), Mask = u.IPv4Mask.ToString() })))
                .ToList();
        }

        /// <summary>
        /// The name of the first network that overlaps ip / mask, or null.
        /// </summary>
        public static string Overlapping(IEnumerable<KeyValuePair<string, SavedAddress>> networks, string ip, string mask)
        {
            foreach (var n in networks)
                if (IPv4Tools.Overlap(ip, mask, n.Value.Ip, n.Value.Mask)) return n.Key;
            return null;
        }

        /// <summary>
        /// The recorded addresses inside ip's subnet under mask (not under each address's own mask).
        /// </summary>
        public static IEnumerable<SavedAddress> SubnetAddresses(NetworkBackup snapshot, string ip, string mask)
        {
            IPv4Tools.Mask(mask);
            return snapshot.Addresses.Where(x => IPv4Tools.Same(x.Ip, ip, mask)).ToList();
        }

        /// <summary>
        /// Refuses a laptop address another adapter of this machine already holds.
        /// </summary>
        public static void CheckDuplicateLocalAddress(AdapterInfo adapter, string ip)
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces().Where(x => Index(x) != adapter.Ipv4Index))
                if (n.GetIPProperties().UnicastAddresses.Any(u => u.Address.ToString() == ip))
                    throw new ArgumentException(L.F("{0} 已被本机网卡“{1}”使用，请换一个地址。", "{0} is already used by the adapter \"{1}\" on this computer; choose another address.", ip, n.Name));
        }

        /// <summary>
        /// Refuses a subnet that overlaps another adapter's, which would take its traffic.
        /// </summary>
        public static void CheckOtherNetworks(AdapterInfo adapter, string ip, string mask)
        {
            string other = Overlapping(OtherNetworks(adapter), ip, mask);
            if (other != null) throw new ArgumentException(L.F("网段 {0} / {1} 与网卡“{2}”的网段重叠，会影响该网卡的访问；请换一个网段。", "The subnet {0} / {1} overlaps that of adapter \"{2}\" and would disturb its traffic; choose another subnet.", ip, mask, other));
        }

        #endregion

        #region Backups

        string BackupPath(string adapterId)
        {
            // An adapter's backup is named by its GUID; an id that is not one is used as it stands.
            Guid guid;
            return Path.Combine(BackupDirectory, (Guid.TryParse(adapterId, out guid) ? guid.ToString("N") : adapterId) + ".xml");
        }

        public bool HasBackup(AdapterInfo adapter)
        {
            string path = BackupPath(adapter.Id);
            return File.Exists(path);
        }

        public NetworkBackup ReadBackup(string adapterId)
        {
            string path = BackupPath(adapterId);
            return File.Exists(path) ? Load(path) : null;
        }

        static NetworkBackup Load(string path)
        {
            using (var stream = File.OpenRead(path)) return (NetworkBackup)new XmlSerializer(typeof(NetworkBackup)).Deserialize(stream);
        }

        void Save(NetworkBackup backup)
        {
            string path = BackupPath(backup.AdapterId);
            var buffer = new MemoryStream();
            new XmlSerializer(typeof(NetworkBackup)).Serialize(buffer, backup);
            File.WriteAllBytes(path, buffer.ToArray());
        }

        void Delete(string adapterId)
        {
            File.Delete(BackupPath(adapterId));
            owned.Remove(adapterId);
        }

        // A backup starts as a deep copy of a snapshot, so later edits never touch the snapshot.
        static NetworkBackup Record(AdapterInfo adapter, NetworkBackup s)
        {
            return new NetworkBackup
            {
                AdapterId = adapter.Id, AdapterMac = adapter.Mac, AdapterName = adapter.Name, Index = adapter.Ipv4Index, Dhcp = s.Dhcp,
                Addresses = s.Addresses.Select(x => new SavedAddress { Ip = x.Ip, Mask = x.Mask, Dynamic = x.Dynamic }).ToList(),
                Gateways = s.Gateways.Select(x => new SavedGateway { Ip = x.Ip, Metric = x.Metric }).ToList()
            };
        }

        /// <summary>
        /// Takes the lock on BackupDirectory before the first change and keeps it until Dispose.
        /// </summary>
        void Own()
        {
            if (ownerLock != null) return;
            Directory.CreateDirectory(BackupDirectory);
            try { ownerLock = new FileStream(Path.Combine(BackupDirectory, "owner.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new InvalidOperationException(L.T("另一个 BMC Kit 窗口正在修改网卡；请先在那个窗口恢复并关闭它。", "Another BMC Kit window is changing adapters; restore and close it there first.")); }
        }

        public void Dispose()
        {
            if (ownerLock != null) ownerLock.Dispose();
            ownerLock = null;
        }

        #endregion

        #region Changing the adapter

        /// <summary>
        /// Sets the adapter to the single static address ip / mask without a gateway (the DHCP
        /// server's own address). The first backup of the adapter is kept through repeated calls and
        /// after a temporary alias. If the address does not become usable, the original is put back
        /// and the backup removed.
        /// </summary>
        public void Apply(AdapterInfo adapter, string ip, string mask)
        {
            IPv4Tools.Number(ip); IPv4Tools.Mask(mask);
            Own();
            NetworkBackup backup = ReadBackup(adapter.Id) ?? Record(adapter, Snapshot(adapter));
            // set address replaces every address, so temporary aliases are gone afterwards.
            backup.AliasMode = false; backup.Added.Clear();
            backup.AppliedIp = ip; backup.AppliedMask = mask;
            backup.Expected = new List<SavedAddress> { new SavedAddress { Ip = ip, Mask = mask } };
            Save(backup); owned.Add(adapter.Id);
            try
            {
                Netsh("interface ipv4 set address name=" + adapter.Ipv4Index + " source=static address=" + ip + " mask=" + mask + " gateway=none store=active");
                Wait(adapter, ip);
            }
            catch
            {
                // If putting the original back fails too, the backup stays for a later restore.
                try { Revert(adapter, backup); Delete(adapter.Id); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Adds ip / mask next to the existing addresses; DHCP, the original addresses and the
        /// gateway stay. An address the adapter already holds is left as it is and not recorded.
        /// </summary>
        public void AddSameSubnet(AdapterInfo adapter, string ip, string mask)
        {
            IPv4Tools.Number(ip); IPv4Tools.Mask(mask);
            Own();
            NetworkBackup current = Snapshot(adapter);
            if (current.Addresses.Any(x => x.Ip == ip)) return;
            NetworkBackup backup = ReadBackup(adapter.Id);
            bool created = backup == null;
            if (created) { backup = Record(adapter, current); backup.AliasMode = true; }
            var entry = new SavedAddress { Ip = ip, Mask = mask };
            backup.Added.Add(entry); backup.Expected.Add(entry);
            Save(backup); owned.Add(adapter.Id);
            bool added = false;
            try
            {
                Address(adapter, ip, mask, true);
                added = true;
                Wait(adapter, ip);
            }
            catch
            {
                try
                {
                    if (added) Address(adapter, ip, mask, false);
                    backup.Added.Remove(entry); backup.Expected.Remove(entry);
                    if (created) Delete(adapter.Id); else Save(backup);
                }
                catch { }   // the address may still be there, so its record stays for Restore
                throw;
            }
        }

        /// <summary>
        /// Deletes the adapter's addresses inside ip's subnet under mask. Refused without any change
        /// when the subnet holds an address the user did not review. If one delete fails, the ones
        /// already deleted are added back. Restore puts the original static addresses back.
        /// </summary>
        public int ClearSubnet(AdapterInfo adapter, string ip, string mask, IEnumerable<string> reviewed)
        {
            Own();
            NetworkBackup current = Snapshot(adapter);
            List<SavedAddress> targets = SubnetAddresses(current, ip, mask).ToList();
            var listed = new HashSet<string>(reviewed);
            SavedAddress unlisted = targets.FirstOrDefault(x => !listed.Contains(x.Ip));
            if (unlisted != null) throw new InvalidOperationException(L.F("此网段出现了未经核对的本机地址 {0}，未清除任何地址；请重新打开清除窗口核对。", "The subnet now holds the laptop address {0}, which was not reviewed; nothing was cleared. Open the clear window again to review it.", unlisted.Ip));
            if (targets.Count == 0) return 0;
            NetworkBackup backup = ReadBackup(adapter.Id);
            bool created = backup == null;
            if (created)
            {
                backup = Record(adapter, current); backup.AliasMode = true;
                Save(backup);
            }
            owned.Add(adapter.Id);
            var removed = new List<SavedAddress>();
            try
            {
                foreach (SavedAddress x in targets) { Address(adapter, x.Ip, x.Mask, false); removed.Add(x); }
            }
            catch
            {
                bool back = true;
                foreach (SavedAddress x in removed) try { Address(adapter, x.Ip, x.Mask, true); } catch { back = false; }
                // Nothing changed once every address is back, so a backup made for this clear goes;
                // an address that did not come back keeps it for Restore.
                if (created && back) try { Delete(adapter.Id); } catch { }
                throw;
            }
            // Original addresses the clear removed are named in the change; Restore puts them back.
            backup.Removed.AddRange(removed.Where(x => backup.Addresses.Any(o => o.Ip == x.Ip)));
            // Addresses the program had added are gone now, so they are no longer its to remove.
            backup.Added.RemoveAll(x => removed.Any(r => r.Ip == x.Ip));
            backup.Expected.RemoveAll(x => removed.Any(r => r.Ip == x.Ip));
            Save(backup);
            return removed.Count;
        }

        /// <summary>
        /// Removes a temporary address this program added, only while it still has the recorded mask.
        /// Returns false for any other address and leaves it alone. The alias backup is released with
        /// the last temporary address once nothing else is changed.
        /// </summary>
        public bool RemoveAdded(AdapterInfo adapter, string ip)
        {
            NetworkBackup backup = ReadBackup(adapter.Id);
            SavedAddress entry = backup == null ? null : backup.Added.FirstOrDefault(x => x.Ip == ip);
            if (entry == null) return false;
            Own();
            NetworkBackup current = Snapshot(adapter);
            SavedAddress live = current.Addresses.FirstOrDefault(x => x.Ip == ip);
            if (live != null && live.Mask != entry.Mask) return false;
            if (live != null) Address(adapter, ip, entry.Mask, false);
            backup.Added.RemoveAll(x => x.Ip == ip);
            backup.Expected.RemoveAll(x => x.Ip == ip);
            bool untouched = backup.Addresses.Where(x => !x.Dynamic).All(x => current.Addresses.Any(y => y.Ip == x.Ip));
            if (backup.AliasMode && backup.Added.Count == 0 && untouched) Delete(adapter.Id); else Save(backup);
            return live != null;
        }

        /// <summary>
        /// Puts the backed-up configuration back and removes the backup. On exit (exiting true) it
        /// first checks that the addresses this program left are unchanged and otherwise refuses
        /// without any change, keeping the backup; the user's own restore skips that check.
        /// </summary>
        public void Restore(AdapterInfo adapter, bool exiting)
        {
            NetworkBackup backup = ReadBackup(adapter.Id);
            if (backup == null) throw new InvalidOperationException(L.F("网卡“{0}”没有原配置备份，无需恢复。", "Adapter \"{0}\" has no backup of its settings; there is nothing to restore.", adapter.Name));
            Own();
            if (exiting)
            {
                NetworkBackup current = Snapshot(adapter);
                SavedAddress changed = backup.Expected.FirstOrDefault(x => !current.Addresses.Any(y => y.Ip == x.Ip && y.Mask == x.Mask));
                if (changed != null) throw new InvalidOperationException(L.F("网卡“{0}”上的 {1} / {2} 已被其他程序修改，未自动恢复；原配置备份保留，可在主窗口点击恢复。", "{1} / {2} on adapter \"{0}\" was changed by another program, so it was not restored automatically; the backup is kept and can be restored from the main window.", adapter.Name, changed.Ip, changed.Mask));
            }
            Revert(adapter, backup);
            Delete(adapter.Id);
        }

        void Revert(AdapterInfo adapter, NetworkBackup backup)
        {
            if (!string.IsNullOrEmpty(backup.FirewallRule)) RemoveRule(backup);
            int index = adapter.Ipv4Index;
            if (backup.AliasMode)
            {
                foreach (SavedAddress x in backup.Added) Address(adapter, x.Ip, x.Mask, false);
                // Cleared original static addresses come back; DHCP ones return by themselves.
                NetworkBackup current = Snapshot(adapter);
                foreach (SavedAddress x in backup.Addresses.Where(x => !x.Dynamic && !current.Addresses.Any(y => y.Ip == x.Ip)).ToList())
                    Address(adapter, x.Ip, x.Mask, true);
            }
            else if (backup.Dhcp) Netsh("interface ipv4 set address name=" + index + " source=dhcp store=active");
            else if (backup.Addresses.Count > 0)
            {
                SavedAddress first = backup.Addresses[0];
                SavedGateway gateway = backup.Gateways.FirstOrDefault();
                Netsh("interface ipv4 set address name=" + index + " source=static address=" + first.Ip + " mask=" + first.Mask
                    + (gateway == null ? " gateway=none" : " gateway=" + gateway.Ip + " gwmetric=" + gateway.Metric) + " store=active");
                foreach (SavedAddress x in backup.Addresses.Skip(1))
                    Netsh("interface ipv4 add address name=" + index + " address=" + x.Ip + " mask=" + x.Mask + " store=active");
                foreach (SavedGateway x in backup.Gateways.Skip(1))
                    Netsh("interface ipv4 add route prefix=0.0.0.0/0 interface=" + index + " nexthop=" + x.Ip + " metric=" + x.Metric + " store=active");
            }
            // An adapter that had no address at all only loses the ones the program set.
            else foreach (SavedAddress x in backup.Expected) Address(adapter, x.Ip, x.Mask, false);
        }

        void Address(AdapterInfo adapter, string ip, string mask, bool add)
        {
            if (AddressOverride != null) AddressOverride(adapter, ip, mask, add);
            else NativeAddresses.Change(adapter, ip, mask, add);
        }

        /// <summary>
        /// Polls the adapter for up to 15 seconds until ip is present and past duplicate address
        /// detection; a duplicate throws at once.
        /// </summary>
        void Wait(AdapterInfo adapter, string ip)
        {
            if (WaitOverride != null) { WaitOverride(adapter, ip); return; }
            Stopwatch clock = Stopwatch.StartNew();
            while (!Ready(adapter, ip))
            {
                if (clock.ElapsedMilliseconds > 15000) throw new TimeoutException(L.F("{0} 在 15 秒内未在网卡“{1}”上生效。", "{0} did not become usable on adapter \"{1}\" within 15 s.", ip, adapter.Name));
                Thread.Sleep(250);
            }
        }

        static bool Ready(AdapterInfo adapter, string ip)
        {
            NetworkInterface nic = Find(adapter.Ipv4Index);
            UnicastIPAddressInformation address = nic == null ? null : nic.GetIPProperties().UnicastAddresses.FirstOrDefault(x => x.Address.ToString() == ip);
            if (address == null) return false;
            DuplicateAddressDetectionState state;
            // Where the platform does not report duplicate detection, a present address counts as usable.
            try { state = address.DuplicateAddressDetectionState; }
            catch (NotImplementedException) { return true; }
            if (state == DuplicateAddressDetectionState.Duplicate) throw new InvalidOperationException(L.F("{0} 与网线另一端的设备冲突（地址重复），请换一个地址。", "{0} conflicts with a device on the cable (duplicate address); choose another address.", ip));
            return state != DuplicateAddressDetectionState.Tentative;
        }

        #endregion

        #region Commands and the firewall

        CommandResult Command(string tool, string arguments)
        {
            if (CommandOverride != null) return CommandOverride(tool, arguments);
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.Default, StandardErrorEncoding = Encoding.Default };
                p.Start();
                Task<string> output = p.StandardOutput.ReadToEndAsync(), error = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(L.F("{0} 在 60 秒内未完成。", "{0} did not finish within 60 s.", tool)); }
                Task.WaitAll(output, error);
                return new CommandResult { Code = p.ExitCode, Output = (output.Result + error.Result).Trim() };
            }
        }

        void Run(string tool, string arguments)
        {
            CommandResult result = Command(tool, arguments);
            if (result.Code != 0) throw new InvalidOperationException(L.F("{0} 执行失败（{1}）：{2}", "{0} failed ({1}): {2}", tool, result.Code, result.Output));
        }

        void Netsh(string arguments) { Run("netsh", arguments); }

        // The script goes Base64-encoded as UTF-16LE, so no quoting of the command line is involved.
        void PowerShell(string script)
        {
            Run("powershell", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'; " + script)));
        }

        static string Quoted(string text) { return "'" + text.Replace("'", "''") + "'"; }

        /// <summary>
        /// Lets DHCP requests (UDP 67) reach this program on the changed adapter only. The rule name
        /// is recorded in the adapter's backup before the rule is made, so a later start can remove
        /// it if the program ends without cleaning up.
        /// </summary>
        public void AddFirewall(AdapterInfo adapter)
        {
            Own();
            NetworkBackup backup = ReadBackup(adapter.Id);
            if (backup == null) throw new InvalidOperationException(L.F("网卡“{0}”尚未由本程序修改，未添加防火墙规则。", "Adapter \"{0}\" was not changed by this program, so no firewall rule was added.", adapter.Name));
            if (!string.IsNullOrEmpty(backup.FirewallRule)) return;
            backup.FirewallRule = RulePrefix + Guid.NewGuid().ToString("N");
            Save(backup);
            try
            {
                // -InterfaceAlias takes wildcards, so the name's wildcard characters are escaped.
                PowerShell("New-NetFirewallRule -Name " + Quoted(backup.FirewallRule) + " -DisplayName " + Quoted("BMCKit DHCP " + adapter.Name)
                    + " -Direction Inbound -Action Allow -Protocol UDP -LocalPort 67 -Program " + Quoted(Application.ExecutablePath)
                    + " -InterfaceAlias " + Quoted(AutomationEscapeHelper.Escape(adapter.Name)) + " -Profile Any | Out-Null");
            }
            catch
            {
                backup.FirewallRule = "";
                Save(backup);
                throw;
            }
        }

        public void RemoveFirewall(string adapterId)
        {
            NetworkBackup backup = ReadBackup(adapterId);
            if (backup == null || string.IsNullOrEmpty(backup.FirewallRule)) return;
            Own();
            RemoveRule(backup);
        }

        // Only a well-formed recorded name is passed on; anything else (a wildcard, say) could
        // match rules this program never made.
        void RemoveRule(NetworkBackup backup)
        {
            if (!RuleName.IsMatch(backup.FirewallRule)) throw new InvalidOperationException(L.F("网卡“{0}”备份中的防火墙规则名“{1}”无效，未删除任何规则，清理未完成。", "The firewall rule name \"{1}\" in the backup of adapter \"{0}\" is not valid; no rule was removed and the cleanup did not finish.", backup.AdapterName, backup.FirewallRule));
            PowerShell("Get-NetFirewallRule -Name " + Quoted(backup.FirewallRule) + " -ErrorAction SilentlyContinue | Remove-NetFirewallRule");
            backup.FirewallRule = "";
            Save(backup);
        }

        /// <summary>
        /// At start: removes the firewall rules that backups record from a run that ended without
        /// removing them, and clears that record; the network backups themselves stay. Refused while
        /// another copy of the program holds the backups. Returns one note per rule handled.
        /// </summary>
        public List<string> RecoverFirewallRules()
        {
            Own();
            var notes = new List<string>();
            foreach (string file in Directory.GetFiles(BackupDirectory, "*.xml"))
            {
                NetworkBackup backup;
                try { backup = Load(file); }
                catch (Exception ex) { notes.Add(L.F("备份 {0} 无法读取，防火墙规则清理未完成：{1}", "The backup {0} cannot be read, so cleaning up its firewall rule did not finish: {1}", Path.GetFileName(file), ex.Message)); continue; }
                if (string.IsNullOrEmpty(backup.FirewallRule) || owned.Contains(backup.AdapterId)) continue;
                string rule = backup.FirewallRule;
                try
                {
                    RemoveRule(backup);
                    notes.Add(L.F("已删除上次遗留的临时防火墙规则 {0}（网卡“{1}”）。", "Removed the temporary firewall rule {0} left from last time (adapter \"{1}\").", rule, backup.AdapterName));
                }
                catch (Exception ex) { notes.Add(L.F("防火墙规则清理未完成：{0}", "Cleaning up the firewall rule did not finish: {0}", ex.Message)); }
            }
            return notes;
        }

        #endregion
    }
}
