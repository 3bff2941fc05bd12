/*
 * Accepts TCP connections on an IPv6-only port and forwards each one, with its HTTP request header
 * rewritten, to a backend on IPv4 loopback. Run accepts clients and filters them. Connections from
 * non-loopback addresses are taken only while isShared returns true, and at most eight run at
 * once. Forward rewrites the header, pipes bytes in both directions and records in peers which
 * client address sits behind each loopback port. The backend can then call TryResolvePeer to
 * recover the real client address. Dispose cancels the shared lifetime token, which ends the
 * accept loop and every in-flight forward.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PASketchRhino;

public sealed class LegacyIPv6Relay : IDisposable
{
    readonly TcpListener listener;
    readonly Func<bool> isShared;
    readonly int targetPort;
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// At most 8 forwarded connections run at once. Run takes a slot without waiting, so an extra
    /// client is closed at once instead of queued, and Forward releases the slot on every exit
    /// path.
    /// </summary>
    readonly SemaphoreSlim slots = new(8);
    /// <summary>
    /// Maps the local port of each relay-to-backend connection to the address of the outside client
    /// it carries.
    /// </summary>
    readonly ConcurrentDictionary<int, IPAddress> peers = new();

    public LegacyIPv6Relay(Func<bool> isShared, int publicPort = 1998, int targetPort = 1994)
    {
        this.isShared = isShared;
        this.targetPort = targetPort;
        listener = new TcpListener(IPAddress.IPv6Any, publicPort);
        try
        {
            // With DualMode off, the socket takes only IPv6 clients, including ::1, and no
            // IPv4-mapped connections.
            listener.Server.DualMode = false;
            listener.Start();
        }
        catch
        {
            // The listener is stopped before rethrowing, so a failed start does not keep the
            // socket.
            listener.Stop();
            throw;
        }
        _ = Run();
    }

    public bool TryResolvePeer(IPEndPoint? backendPeer, out IPAddress peer)
    {
        peer = IPAddress.None;
        if (backendPeer is null
            || !backendPeer.Address.Equals(IPAddress.Loopback)
            || !peers.TryGetValue(backendPeer.Port, out IPAddress? value)) return false;
        peer = value;
        return true;
    }

    async Task Run()
    {
        while (!lifetime.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(lifetime.Token); }
            // A failed accept, such as a client that aborts first, loses only that client.
            catch (SocketException) when (!lifetime.IsCancellationRequested) { continue; }
            catch { break; }
            IPAddress? peer = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
            bool loopback = peer is not null && IPAddress.IsLoopback(peer);
            // isShared is checked for each connection, so a change to sharing applies from the
            // next accept.
            if (peer is null || (!loopback && !isShared()) || !slots.Wait(0))
            {
                client.Dispose(); continue;
            }
            _ = Forward(client, peer);
        }
    }

    async Task Forward(TcpClient client, IPAddress peer)
    {
        int backendPort = 0;
        bool registered = false;
        using (client)
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
        using (TcpClient local = new(AddressFamily.InterNetwork))
        {
            // The 60-second limit covers the whole connection, not just the header, so every
            // relayed exchange is cut off after one minute.
            deadline.CancelAfter(TimeSpan.FromSeconds(60));
            try
            {
                NetworkStream input = client.GetStream();
                string header = await ReadHeader(input, deadline.Token);
                await local.ConnectAsync(IPAddress.Loopback, targetPort, deadline.Token);
                backendPort = ((IPEndPoint)local.Client.LocalEndPoint!).Port;
                // The port is registered only after the backend connection exists, so
                // TryResolvePeer can resolve it once the backend reads the request.
                if (!peers.TryAdd(backendPort, peer))
                    throw new IOException("Backend connection is already registered");
                registered = true;
                string[] lines = header.Split("\r\n");
                // The request line is kept, Host is replaced with the loopback target and
                // Connection is forced to close. Proxy-Connection lines are dropped, and so are
                // the empty strings left by the header's final blank line. The terminator is added
                // back when the header is written.
                List<string> rewritten = [lines[0], "Host: 127.0.0.1:" + targetPort,
                    "Connection: close"];
                foreach (string line in lines.Skip(1))
                    if (line.Length > 0 &&
                        !line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase) &&
                        !line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) &&
                        !line.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase))
                        rewritten.Add(line);
                using NetworkStream target = local.GetStream();
                await target.WriteAsync(Encoding.ASCII.GetBytes(string.Join("\r\n", rewritten) + "\r\n\r\n"), deadline.Token);
                // The upload runs alongside the download. Once the backend side finishes or fails,
                // cancelling the deadline stops the upload, and awaiting it inside try swallows
                // the resulting cancellation.
                Task upload = input.CopyToAsync(target, 81920, deadline.Token);
                try { await target.CopyToAsync(input, 81920, deadline.Token); }
                finally
                {
                    deadline.Cancel();
                    try { await upload; } catch { }
                }
            }
            catch { }
            finally
            {
                // The mapping is removed only if this call added it, so an entry owned by another
                // connection on the same port stays in place.
                if (registered) peers.TryRemove(backendPort, out _);
                slots.Release();
            }
        }
    }

    /// <summary>
    /// Reads one byte at a time up to and including the blank line, so no body bytes are consumed
    /// and the later copy forwards them. It gives up after 5 seconds or 16384 bytes, on any byte
    /// above 127, or if the stream ends first.
    /// </summary>
    static async Task<string> ReadHeader(Stream input, CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        List<byte> data = [];
        byte[] one = new byte[1];
        while (data.Count < 16384)
        {
            if (await input.ReadAsync(one, deadline.Token) != 1)
                throw new IOException("Incomplete header");
            if (one[0] > 127) throw new IOException("Invalid header");
            data.Add(one[0]);
            if (data.Count >= 4 && data[^4] == 13 && data[^3] == 10 &&
                data[^2] == 13 && data[^1] == 10)
                return Encoding.ASCII.GetString(data.ToArray());
        }
        throw new IOException("Header too large");
    }
    /// <summary>
    /// Cancelling lifetime also cancels each Forward's linked deadline, so open connections close
    /// along with the listener.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        listener.Stop();
        peers.Clear();
    }
}
