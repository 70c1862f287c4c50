/*
 * Asynchronous form work for three jobs. It identifies a discovered device once an earlier task
 * has finished. It runs recovery at startup. It drives each capture tick, which advances the run
 * clock, refreshes the status line, handles link changes and merges live snapshots into the
 * report. It also checks a device's ports and opens its web page, either directly or through a
 * local forwarder. Shared flags such as busy, closingNetwork, refreshingLive and opening keep
 * these steps from overlapping, and each one is cleared in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit
{
    public partial class MainForm:Form
    {
        /// <summary>
        /// Waits for the previous task, then identifies the device at ip on adapter a. Progress is
        /// tracked under the key mac|ip.
        /// </summary>
        async Task IdentifyAfter(Task previous,AdapterInfo a,string mac,string ip)
        {
            // A failure in the previous task is ignored, so that failure does not stop this
            // identification from running.
            try{await previous;}
            catch{}
            // The form may have started closing while the previous task ran, so both flags are
            // checked again here.
            if(closingNetwork||IsDisposed)return;
            CancellationToken token=identifyCancel.Token;
            string key=mac+"|"+ip;
            // Without an override, an IPv4 peer the adapter cannot reach is put on hold.
            // identifyWaiting.Add returns false when the key is already there, so the notice is
            // logged and shown only once for each key.
            if(IdentifyOverride==null&&DirectLink.IsIpv4(ip)&&!Discovery.CanReach(a,ip)){
                identifyRequested.Remove(key);
                if(identifyWaiting.Add(key)){
                    Log(L.F("{0} 不在所选网卡的网段内，暂不识别；打开网页、SSH 或 Telnet 时会先询问为本机添加同网段 IP，添加后自动识别。",
                        "{0} is outside the selected adapter's subnets, so it is not identified yet; opening its web page, SSH or Telnet first offers to add a same-subnet IP, and it is identified once that is added.",ip));
                    ShowReport();
                }
                return;
            }
            Log(L.F("正在识别 {0}：只读取设备公开的信息，不发送用户名或密码。",
                "Identifying {0}: only what the device shows publicly is read; no user name or password is sent.",ip));
            // Identification goes ahead now, so the key leaves the waiting set.
            identifyWaiting.Remove(key);
            List<string> hints;
            try{
                try{hints=await Task.Run(()=>IdentifyCore(a,ip,token));}
                catch(Exception ex){
                    // Errors after the token was cancelled are expected and are not logged.
                    if(!token.IsCancellationRequested)
                        Log(L.F("识别 {0} 未完成：{1}","Identifying {0} did not finish: {1}",ip,ex.Message));
                    return;
                }
            }finally{
                // Runs even on failure, clearing the port results cached under this mac|ip key and
                // refreshing the home view.
                openPorts.Remove(mac+"|"+ip);
                portsTried.Remove(mac+"|"+ip);
                if(!IsDisposed)UpdateHome();
            }
            if(IsDisposed)return;
            if(hints.Count==0){
                Log(L.F("{0}：没有读到可识别的设备信息。","{0}: nothing could be read to identify the device.",ip));
                return;
            }
            // Hints are added to every report entry with this IP, whatever its MAC.
            if(report!=null)
                foreach(Finding entry in report.Entries.Values.Where(e=>e.Ip==ip))
                    entry.Identity.UnionWith(hints);
            Log(L.F("{0} 识别线索：{1}。这些是设备自报信息，仍需结合标签核实。",
                "{0} identity hints: {1}. The device reports these itself; check them against its label.",ip,L.D(string.Join("；",hints))));
            ShowReport();
        }

        /// <summary>
        /// Runs only outside preview and with admin rights. busy stays set for the whole recovery
        /// so ControlsState can keep the controls locked.
        /// </summary>
        async Task RecoverAtStart()
        {
            if(preview||!Backend.IsAdmin())return;
            busy=true;
            ControlsState();
            try{
                try{
                    List<string> notes=await Task.Run(()=>StartupRecovery());
                    foreach(string note in notes)Log(note);
                }catch(Exception ex){
                    Log(L.F("启动恢复未完成：{0}","Recovery at start did not finish: {0}",ex.Message));
                }
            }finally{
                busy=false;
                ControlsState();
            }
        }

        /// <summary>
        /// Returns early unless the backend owns capture and nothing is busy or closing.
        /// </summary>
        async Task CaptureTick()
        {
            if(!backend.OwnsCapture||busy||closingNetwork)return;
            double now=captureClock.Elapsed.TotalSeconds;
            bool linkUp=SelectedLinkUp();
            // While the clock waits for a link, seeing at least one peer MAC counts as link
            // presence even if the adapter does not report link up.
            runClock.Tick(now,linkUp||runClock.WaitingForLink&&DirectLink.Assess(report).PeerMacs>0);
            progress.Maximum=runClock.Duration;
            // The cast drops the fraction; at 12.8 s counted the bar shows 12.
            progress.Value=(int)runClock.Counted(now);
            UpdateHome();
            Txt left;
            if(runClock.WaitingForLink)
                left=L.F("等待网线接通，接通后计时 {0} 秒","waiting for the link; {0} s count from link-up",duration);
            else if(runClock.Left(now)>0d)
                left=L.F("剩余 {0} 秒","{0} s left",(int)Math.Ceiling(runClock.Left(now)));
            else left=asking.HasValue?L.T("回答询问后结束","ends once the question is answered"):L.T("默认地址探测完成后结束","ends once the default probe finishes");
            status.Text=L.F("探测中 · {0} · {1} 条线索 · {2}","Probing · {0} · {1} clues · {2}",left,grid.Rows.Count,DirectLink.Assess(report).Text);
            DrainLiveCapture();
            // Once the run clock reports the end, taking RunHeld into account, capture ends and
            // the rest of the tick is skipped.
            if(runClock.Ended(now,RunHeld)){
                await EndCapture();
                return;
            }
            // This is true only on a down-to-up change, and linkWasUp is updated right away so the
            // next tick does not see the change again.
            bool linkCameUp=linkUp&&!linkWasUp;
            linkWasUp=linkUp;
            if(linkCameUp)ClosePlugPrompt();
            DirectLinkTick(captureClock.Elapsed.TotalSeconds,linkUp);
            // A fresh link gets an awaited IPv6 probe. Otherwise, once the scheduled time is
            // reached, a probe starts without being awaited.
            if(linkCameUp)await ProbeIpv6(false);
            else if(linkUp&&captureClock.Elapsed.TotalSeconds>=nextIpv6Probe)ProbeIpv6(true);
            // Snapshots are read only when no live capture object exists and the next snapshot
            // time has been reached. refreshingLive blocks overlapping reads.
            if(liveCapture!=null||!backend.OwnsCapture||busy||refreshingLive||captureClock.Elapsed.TotalSeconds<nextSnapshot)return;
            refreshingLive=true;
            try{
                try{
                    liveTask=Task.Run(()=>ReadLiveSnapshot());
                    Report snap=await liveTask;
                    // State may have changed during the await, so the checks are repeated before
                    // the report is touched.
                    if(!backend.OwnsCapture||busy||closingNetwork)return;
                    if(report==null)report=snap;
                    else report.MergeSnapshot(snap);
                    AddLiveLease();
                    ShowReport();
                    snapshotFailures=0;
                }catch(Exception ex){
                    // The notice is logged only on the third failure in a row. A success resets
                    // the count.
                    snapshotFailures++;
                    if(snapshotFailures==3)
                        Log(L.F("此系统暂不能读取采集中的 ETL 预览；将每 10 秒重试，停止后完整分析。原因：{0}",
                            "This system cannot read the ETL preview during capture; retrying every 10 s, full analysis after stopping. Reason: {0}",ex.Message));
                }
            }finally{
                // The retry interval is 2 s, or 10 s after three or more failures; at 30 s with
                // three failures the next read is at 40 s.
                nextSnapshot=captureClock.Elapsed.TotalSeconds+(snapshotFailures>=3?10:2);
                refreshingLive=false;
            }
        }

        /// <summary>
        /// Marks the key as checking and as tried, then stores the open ports in openPorts. The
        /// checking mark is always removed afterwards and the selection view refreshed.
        /// </summary>
        async Task<HashSet<int>> CheckPorts(AdapterInfo a,Finding f)
        {
            string key=PortKey(f);
            portsChecking.Add(key);
            portsTried.Add(key);
            try{
                HashSet<int> open=PortProbeOverride!=null?PortProbeOverride(a,f.Ip):await Task.Run(()=>ProbePorts(a,f.Ip));
                openPorts[key]=open;
                return open;
            }finally{
                portsChecking.Remove(key);
                if(!IsDisposed)SelectionChanged();
            }
        }

        /// <summary>
        /// Port-check failures are dropped here, so callers that start this without awaiting it
        /// never see an exception.
        /// </summary>
        async Task CheckPortsQuietly(AdapterInfo a,Finding f)
        {
            try{await CheckPorts(a,f);}
            catch(Exception){}
        }

        /// <summary>
        /// Returns at once if no device or adapter is selected, or if another open is already
        /// running. The local address is ensured before opening is set.
        /// </summary>
        async Task OpenWeb(Finding f,bool forward)
        {
            AdapterInfo a=adapters.SelectedItem as AdapterInfo;
            if(f==null||a==null||opening)return;
            if(!await EnsureLocalAddress(a,f,L.F("要打开 {0} 的网页，本机网卡需要一个同网段 IP。","Opening the web page on {0} needs a laptop IP in its subnet.",f.Ip)))return;
            opening=true;
            try{
                try{
                    HashSet<int> open=await CheckPorts(a,f);
                    // HTTPS is preferred: with {80,443} open, 443 is used; with only 80, 80; with
                    // neither, 0.
                    int port=open.Contains(RemoteAccess.Https)?RemoteAccess.Https:open.Contains(RemoteAccess.Http)?RemoteAccess.Http:0;
                    if(port==0)
                        throw new InvalidOperationException(L.F("{0} 的 443（HTTPS）和 80（HTTP）端口都没有响应。设备网页可能未启用或仍在启动，请稍后再试。",
                            "Ports 443 (HTTPS) and 80 (HTTP) on {0} do not answer. The device web page may be off or still starting; try again later.",f.Ip));
                    IPAddress peer=Discovery.ScopedAddress(f.Ip,a.IfIndex);
                    // An empty blocker means the browser can reach the device directly. With
                    // forward set, the blocker is a non-empty label, so forwarding is always used.
                    string blocker=forward?(string)L.T("按选择使用本机转发","local forwarding as chosen"):await Task.Run(()=>DirectBlocker(a,peer,port,true));
                    if(blocker.Length==0){
                        string url=RemoteAccess.WebUrl(RemoteAccess.UrlHost(peer),port);
                        Launch(url,"");
                        Log(L.F("已用浏览器直接打开 {0}（{1} 端口开放）。","Opened {0} directly in the browser (port {1} is open).",url,port));
                        return;
                    }
                    LocalWebForwarder forwarder=Forward(a,peer,port);
                    // The URL is built from the device port while the host points at the
                    // forwarder's local port, so the scheme follows the device.
                    string local=RemoteAccess.WebUrl("127.0.0.1:"+forwarder.LocalPort,port);
                    Launch(local,"");
                    Log(L.F("已通过本机转发打开 {0} → {1}:{2}（{3}）。出口限定“{4}”，退出软件后关闭；设备网页的绝对地址跳转可能不兼容。",
                        "Opened {0} → {1}:{2} through local forwarding ({3}). Traffic leaves only through \"{4}\" and stops when the program exits; pages that redirect to absolute addresses may not work.",
                        local,f.Ip,port,blocker,a.Name));
                }catch(Exception ex){
                    Error(ex);
                }
            }finally{
                // Cleared in finally, so a failed attempt does not block later opens.
                opening=false;
            }
        }
    }
}
