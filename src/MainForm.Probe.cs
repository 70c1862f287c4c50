/*
 * Runs the form's probe actions: opening an SSH or Telnet terminal to a found device, making sure
 * the laptop has an address in that device's subnet, starting a capture-based probe, and offering
 * the built-in DHCP server or a default-address probe once the user agrees. Form fields tie these
 * steps together: `opening` blocks a second terminal launch, `directPlan` records what the user
 * approved or declined, `homeRun` holds the current run's settings, and `busy`, `probing` and
 * `backend.OwnsCapture` keep steps that compete for the adapter apart. When ToolsOverride,
 * ReachOverride or DhcpStartOverride are set, they replace the real client search, reachability
 * check or DHCP start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns silently when there is no finding or selected adapter, or while another open is
        /// running; otherwise it checks the subnet, port and local clients, then picks a direct or
        /// forwarded target, launches the client and logs the result.
        /// </summary>
        async Task OpenTerminal(Finding f, bool telnet)
        {
            var adapter = adapters.SelectedItem as AdapterInfo;
            if (f == null || adapter == null || opening)
            {
                return;
            }

            string how = telnet ? "Telnet" : "SSH";
            int port = telnet ? RemoteAccess.Telnet : RemoteAccess.Ssh;
            if (!await EnsureLocalAddress(adapter, f, L.F("要用 {1} 连接 {0}，本机网卡需要一个同网段 IP。", "Connecting to {0} over {1} needs a laptop IP in its subnet.", f.Ip, how)))
            {
                return;
            }

            // Set before the first await inside try, and the finally clears it whether the launch
            // succeeds, returns early or throws.
            opening = true;
            try
            {
                HashSet<int> open = await CheckPorts(adapter, f);
                if (!open.Contains(port))
                {
                    // The exception is caught below and reported through Error, so a closed port
                    // ends the attempt without escaping to the caller.
                    throw new InvalidOperationException(L.F("{0} 的 {1} 端口（{2}）没有响应，设备可能未启用 {2}。", "Port {1} ({2}) on {0} does not answer; the device may not have {2} enabled.", f.Ip, port, how));
                }

                // Slots are PuTTY, ssh, telnet and shell in that order, and an empty string means
                // not found. The search runs through Task.Run so it does not block the UI thread.
                var tools = ToolsOverride != null ? ToolsOverride()
                    : await Task.Run(() => new[] { RemoteAccess.FindPutty(), RemoteAccess.FindSsh(), RemoteAccess.FindTelnet(), RemoteAccess.Shell() });
                // PuTTY serves both protocols, so a client is missing only when PuTTY and the
                // protocol's own client are both empty.
                if (tools[0].Length == 0 && (telnet ? tools[2] : tools[1]).Length == 0)
                {
                    MissingClient(telnet);
                    return;
                }

                string user = "";
                // A user name is asked for only when falling back to the Windows ssh client. A
                // null answer cancels, and PuTTY or Telnet keep the empty string.
                if (tools[0].Length == 0 && !telnet)
                {
                    user = AskSshUser(f.Ip);
                    if (user == null)
                    {
                        return;
                    }
                }

                IPAddress peer = Discovery.ScopedAddress(f.Ip, adapter.IfIndex);
                // The check runs through Task.Run and returns an empty string when the device can
                // be reached directly.
                string blocker = await Task.Run(() => DirectBlocker(adapter, peer, port, false));
                string host = peer.ToString();
                int target = port;
                // A non-empty result says why the device cannot be reached directly. The terminal
                // then connects to the local forwarder on loopback instead of the device, and the
                // text is shown in the log.
                if (blocker.Length > 0)
                {
                    LocalWebForwarder forwarder = Forward(adapter, peer, port);
                    host = "127.0.0.1";
                    target = forwarder.LocalPort;
                }

                // A null plan means no usable client combination was found, and the user is told a
                // client is missing.
                string[] plan = RemoteAccess.TerminalCommand(telnet, host, target, user, tools[0], tools[1], tools[2], tools[3]);
                if (plan == null)
                {
                    MissingClient(telnet);
                    return;
                }

                Launch(plan[0], plan[1]);
                // PuTTY takes precedence whenever it was found, which matches the first check
                // above.
                string program = tools[0].Length > 0 ? "PuTTY" : telnet ? "Windows telnet" : "Windows ssh";
                // A direct link logs ip:port. A forwarded one logs the loopback port, the device
                // port and the blocker reason. Telnet adds a clear-text password warning.
                Log(L.F("已用 {0} 打开 {1}：{2}{3}", "Opened {1} in {0}: {2}{3}", program, how, blocker.Length == 0 ? L.Mix("{0}:{1}", f.Ip, port) : L.F("{0}:{1} → {2}:{3}（{4}，经本机转发）", "{0}:{1} → {2}:{3} ({4}, through local forwarding)", host, target, f.Ip, port, blocker), telnet ? L.T("。Telnet 明文传输密码，只在直连时使用。", ". Telnet sends passwords in clear text; use it only on a direct link.") : L.T("。", ".")));
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            finally
            {
                opening = false;
            }
        }

        /// <summary>
        /// Returns true when nothing needs changing: the finding is local, its IP is not IPv4, the
        /// override reports it reachable, or LocalSource finds a source address. Only
        /// NoLocalAddressException leads on to the add-subnet prompt. An InvalidOperationException
        /// counts as reachable.
        /// </summary>
        async Task<bool> EnsureLocalAddress(AdapterInfo adapter, Finding f, Txt reason)
        {
            if (f.Local || !DirectLink.IsIpv4(f.Ip))
            {
                return true;
            }

            if (ReachOverride != null)
            {
                if (ReachOverride(f.Ip))
                {
                    return true;
                }
            }
            else
            {
                try
                {
                    Discovery.LocalSource(adapter, IPAddress.Parse(f.Ip));
                    return true;
                }
                catch (NoLocalAddressException)
                {
                }
                catch (InvalidOperationException)
                {
                    return true;
                }
            }

            Log(L.F("本机网卡还没有 {0} 所在网段的地址，先询问是否为本机添加同网段 IP。", "The adapter has no address in {0}'s subnet yet; asking whether to add a same-subnet IP first.", f.Ip));
            await AddSubnet(f, (string)reason);
            // Reachability is checked again after AddSubnet, so false means the device is still
            // not reachable from this adapter.
            return ReachOverride != null ? ReachOverride(f.Ip) : Discovery.CanReach(adapter, f.Ip);
        }

        /// <summary>
        /// Ignored while busy or while a capture is owned, and requires admin rights. Default
        /// approval counts only on a wired adapter. If BeginCapture does not take the capture, the
        /// new plan is dropped and the controls are refreshed.
        /// </summary>
        async Task StartProbe(bool defaultsApproved)
        {
            if (busy || backend.OwnsCapture)
            {
                return;
            }

            AdapterInfo a = adapters.SelectedItem as AdapterInfo;
            if (a == null)
            {
                Log(L.T("请先选择有线网卡。", "Choose a wired adapter first."));
                return;
            }

            if (!EnsureAdmin(L.T("开始探测 IP", "Start IP probe"), true))
            {
                return;
            }

            var plan = directPlan = new DirectLinkPlan { DefaultsApproved = defaultsApproved && Wired(a) };
            await BeginCapture();
            if (!backend.OwnsCapture)
            {
                directPlan = null;
                ControlsState();
                return;
            }

            homeRun = new HomeRun
            {
                AdapterId = a.Id,
                Duration = duration,
                Wired = Wired(a),
            };
            // Counters, pending identifications, open ports and tried ports are reset so nothing
            // from an earlier run carries into this one.
            probeTotal = probeDone = probeResponded = 0;
            identifyWaiting.Clear();
            autoRow = "";
            openPorts.Clear();
            portsTried.Clear();
            SelectFeaturePage(0);
            Log(L.F("探测已开始，网线接通后探测 {0} 秒。现在插入或重插设备端网线；需要修改网卡时会先询问你。", "Probe started; it runs {0} s from link-up. Plug in or replug the cable at the device now; you are asked before the adapter is changed.", duration));
            if (!homeRun.Wired)
            {
                Log(L.T("所选网卡不是有线 / USB 网卡：只监听，不提供 DHCP，也不探测默认地址。", "The selected adapter is not a wired / USB adapter: listening only, with no DHCP and no default-address probe."));
            }
            else if (!defaultsApproved)
            {
                // Without pre-approved defaults, a link that was down brings up the plug prompt. A
                // link that was up and still up at capture marks a replug as due. A link that was
                // up but down at capture does neither.
                if (!linkWasUp || linkAtCapture)
                {
                    if (linkWasUp)
                    {
                        plan.ReplugDue = true;
                    }
                    else
                    {
                        ShowPlugPrompt(false);
                    }
                }
            }
        }

        /// <summary>
        /// Asks with the count of default targets before starting. Passing true lets the plan
        /// record that defaults were approved up front.
        /// </summary>
        async Task StartProbeWithDefaults()
        {
            AdapterInfo a = adapters.SelectedItem as AdapterInfo;
            if (busy || backend.OwnsCapture || probing || !Wired(a))
            {
                return;
            }

            if (!Ask(AskKind.Defaults, DefaultsQuestion(a.Name, DefaultProfiles.Targets(DefaultProfiles.All).Count, true)))
            {
                Log(DefaultsDeclined);
                return;
            }

            await StartProbe(true);
        }

        /// <summary>
        /// Clears `asking` when there is no client to serve, the form is disposed, or no subnet is
        /// free. It asks, records a decline or start in `directPlan`, and then starts the dedicated
        /// DHCP server.
        /// </summary>
        async Task OfferDhcp(AdapterInfo adapter)
        {
            string client = DirectLink.DhcpClientToServe(report);
            // On success the plan holds server IP, client IP and mask in that order. Null means
            // every common subnet overlaps another network.
            string[] plan = client.Length == 0 || IsDisposed ? null : DirectLink.DhcpPlan(NetworkManager.OtherNetworks(adapter));
            if (plan == null)
            {
                asking = default(AskKind?);
            }

            if (client.Length == 0 || IsDisposed)
            {
                return;
            }

            if (plan == null)
            {
                Log(L.T("常用 DHCP 网段都与其他网卡重叠，无法分配地址；请到“DHCP 服务器”页手动指定网段。", "Every common DHCP subnet overlaps another adapter, so no address can be assigned; choose a subnet on the \"DHCP server\" page."));
                return;
            }

            DirectLinkPlan linkPlan = directPlan;
            if (!Ask(AskKind.Dhcp, DhcpQuestion(adapter.Name, client, plan)))
            {
                if (linkPlan != null)
                {
                    linkPlan.DhcpDeclined = true;
                }

                Log(L.T("未开启本机 DHCP，网卡未修改。需要时可到“DHCP 服务器”页手动开启。", "The built-in DHCP server was not started and the adapter is unchanged. Start it on the DHCP server page if needed."));
                UpdateHome();
                return;
            }

            // Checks again that the adapter is still selected and the network is not closing
            // before anything is changed.
            if (adapters.SelectedItem != adapter || closingNetwork)
            {
                return;
            }

            if (linkPlan != null)
            {
                linkPlan.DhcpStarted = true;
            }

            DhcpEngine settings = new DhcpEngine
            {
                ServerIp = plan[0],
                ClientIp = plan[1],
                Mask = plan[2],
                AllowedMac = client,
                LocalMacs = LocalMacs(),
            };
            if (DhcpStartOverride != null)
            {
                DhcpStartOverride(settings);
                return;
            }

            // A running default-address probe is cancelled first, with up to 150 waits of 100 ms
            // (15 s) for `probing` to clear.
            if (probing && defaultProbeCancel != null)
            {
                defaultProbeCancel.Cancel();
                for (int i = 0; i < 150 && probing; i++)
                {
                    await Task.Delay(100);
                }
            }

            if (busy || probing || dhcpService.Running)
            {
                Log(L.T("现在不能开启本机 DHCP：网卡正被其他操作使用，请稍后到“DHCP 服务器”页手动开启。", "The built-in DHCP server cannot start now: the adapter is busy with another task. Start it later on the DHCP server page."));
                UpdateHome();
                return;
            }

            if (await StartDedicatedDhcp(adapter, settings, true) && backend.OwnsCapture)
            {
                // When the capture is still owned, the run clock restarts from the capture clock's
                // elapsed seconds.
                runClock.Restart(captureClock.Elapsed.TotalSeconds);
            }

            UpdateHome();
        }

        /// <summary>
        /// Asks first, then returns without probing if the adapter selection changed, a device IPv4
        /// is already known, or another probe or DHCP is running. Otherwise it marks the start in
        /// both `directPlan` and `homeRun`.
        /// </summary>
        async Task OfferDefaults(AdapterInfo adapter)
        {
            List<ProbeTarget> profiles = DefaultProfiles.Targets(DefaultProfiles.All);
            DirectLinkPlan plan = directPlan;
            if (!Ask(AskKind.Defaults, DefaultsQuestion(adapter.Name, profiles.Count, false)))
            {
                Log(DefaultsDeclined);
                return;
            }

            if (adapters.SelectedItem != adapter || closingNetwork)
            {
                return;
            }

            if (DirectLink.HasIpv4Clue(report))
            {
                Log(L.T("已发现设备 IPv4，不再探测默认地址。", "A device IPv4 has been found, so default addresses are not probed."));
                return;
            }

            if (busy || probing || dhcpService.Running)
            {
                Log(L.T("现在不能探测默认地址：另一个探测或 DHCP 服务正在运行。", "Default addresses cannot be probed now: another probe or the DHCP server is running."));
                return;
            }

            if (plan != null)
            {
                plan.DefaultsStarted = true;
            }

            if (homeRun != null)
            {
                homeRun.DefaultsStarted = true;
            }

            Log(L.T("按你的选择，开始探测参考表中的默认地址。", "As you chose, probing the reference table's default addresses."));
            // Every profile is probed, starting from an empty dictionary.
            await DefaultProfileProbe(adapter, DefaultProfiles.All.ToList(), profiles, new Dictionary<string, string>());
        }

        /// <summary>
        /// Lets the UI click run the async network restore.
        /// </summary>
        async void RestoreNetworkClick()
        {
            await RestoreNetwork();
        }

        async void ConfigureNetworkClick()
        {
            // A null reason is passed when the user opens this from the button rather than from a
            // connection attempt.
            await AddSubnet(Selected(), null);
        }
    }
}
