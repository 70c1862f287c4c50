using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BmcKit
{
    // Listens on a host-loopback TCP port and forwards byte-for-byte to an arbitrary port on
    // an arbitrary peer, binding each outgoing connection to the chosen local source and interface.
    //
    //   browser ──http/ws──▶ 127.0.0.1:NNNN ══(TCP)══▶ <peer>:<port>
    public sealed class LocalWebForwarder : IDisposable
    {
        private readonly TcpListener listener;
        private readonly IPAddress peer;
        private readonly IPAddress source;
        private readonly int port;
        private readonly int index;
        private readonly object sync = new object();
        private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        private bool disposed;

        // Loopback port the listener was bound to.
        public readonly int LocalPort;

        // Raised from a background thread when a segment fails — nobody is awaiting us there, so
        // this is our only way out for a connection that broke.
        public Action<string> OnError;

        public LocalWebForwarder(IPAddress target, int targetPort, IPAddress localSource, int interfaceIndex)
        {
            peer = target;
            port = targetPort;
            source = localSource;
            index = interfaceIndex;

            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(16);
            LocalPort = ((IPEndPoint)listener.LocalEndpoint).Port;

            Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            for (;;)
            {
                TcpClient incoming;
                // Stop in Dispose makes the pending accept throw, which ends the loop.
                try { incoming = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }

                lock (sync)
                {
                    // The set holds both legs of each relay, so the cap of 64 entries allows about
                    // 32 full relays.
                    if (disposed || clients.Count >= 64)
                    {
                        incoming.Close();
                        if (disposed) return;
                        continue;
                    }
                    clients.Add(incoming);
                }
                // Not awaited, so accepting goes on while this connection relays.
                Handle(incoming);
            }
        }

        // One task per accepted client.
        private async Task Handle(TcpClient incoming)
        {
            var outgoing = new TcpClient(peer.AddressFamily);
            lock (sync)
            {
                // Dispose may have run since the accept. Without this check, outgoing would be
                // added after the set was cleared and never closed.
                if (disposed) { clients.Remove(incoming); incoming.Close(); outgoing.Close(); return; }
                clients.Add(outgoing);
            }

            Task connect = null;
            Task relay = null;
            try
            {
                try
                {
                    // Bind before Connect.
                    Discovery.Bind(outgoing.Client, source, index);
                    connect = outgoing.ConnectAsync(peer, port);
                    // Task.Delay does not cancel the connect. It only decides who wins after 5000
                    // ms.
                    var winner = await Task.WhenAny(connect, Task.Delay(5000)).ConfigureAwait(false);
                    if (!ReferenceEquals(winner, connect)) throw new TimeoutException(L.T("连接 BMC 网页超时。", "Connecting to the BMC web page timed out."));
                    await connect.ConfigureAwait(false);

                    NetworkStream up   = incoming.GetStream();
                    NetworkStream down = outgoing.GetStream();
                    // Each direction half-closes its destination at EOF, so the relay ends only
                    // when both sides have finished sending.
                    relay = Task.WhenAll(Pipe(up, down, outgoing.Client), Pipe(down, up, incoming.Client));
                    await relay.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Checked under the lock so that failures caused by Dispose closing the
                    // sockets are not reported.
                    lock (sync) { if (!disposed && OnError != null) OnError(ex.Message); }
                }
            }
            finally
            {
                incoming.Close();
                outgoing.Close();
                lock (sync) { clients.Remove(incoming); clients.Remove(outgoing); }
            }

            // Awaited only after both sockets are closed, so a connect left pending by the timeout
            // is cut short by the close instead of holding this handler open. Errors are swallowed
            // here because they have already been reported, or come from the close itself.
            if (connect != null) { try { await connect.ConfigureAwait(false); } catch { } }
            if (relay != null) { try { await relay.ConfigureAwait(false); } catch { } }
        }

        // Half-closes the destination once the source reaches EOF so the peer sees the end of the stream.
        private static async Task Pipe(NetworkStream input, NetworkStream output, Socket destination)
        {
            await input.CopyToAsync(output).ConfigureAwait(false);
            try { destination.Shutdown(SocketShutdown.Send); } catch (SocketException) { }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                listener.Stop();
                foreach (TcpClient c in clients) c.Close();
                clients.Clear();
            }
        }
    }
}
