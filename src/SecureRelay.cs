/*
 * Accepts TCP connections on a dual-mode public port, performs the TLS server handshake with the
 * given certificate, and forwards the decrypted stream to a loopback port. At most eight
 * connections run at once; extra connections are closed immediately. Each request header is
 * rewritten with a loopback Host and Connection: close. Bytes are then copied both ways until
 * either direction ends or 60 seconds pass. Dispose cancels the shared lifetime token and stops
 * the listener, ending the accept loop.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Net; using System.Net.Security; using System.Net.Sockets; using System.Security.Authentication; using System.Security.Cryptography.X509Certificates; using System.Text; using System.Threading; using System.Threading.Tasks; namespace PASketchRhino; public sealed class SecureRelay:IDisposable {
    private readonly TcpListener listener; private readonly X509Certificate2 certificate; private readonly int targetPort; private readonly CancellationTokenSource lifetime=new CancellationTokenSource(); private readonly SemaphoreSlim slots=new SemaphoreSlim(8);
    /// <summary>
    /// The listener is stopped if setup throws. Run starts without being awaited and keeps
    /// accepting in the background.
    /// </summary>
    public SecureRelay(X509Certificate2 certificate,int publicPort=1996,int targetPort=1995) { this.certificate=certificate; this.targetPort=targetPort; listener=new TcpListener(IPAddress.IPv6Any,publicPort); try { listener.Server.DualMode=true; listener.Start(); } catch { listener.Stop(); throw; } Run(); }
    /// <summary>
    /// A socket error while still running only skips that accept. Cancellation or any other error
    /// ends the loop. The non-blocking Wait(0) takes a slot that Forward releases in its finally
    /// block.
    /// </summary>
    private async Task Run() { while(!lifetime.IsCancellationRequested) { TcpClient client; try { client=await listener.AcceptTcpClientAsync(lifetime.Token); } catch(SocketException) when(!lifetime.IsCancellationRequested) { continue; } catch { break; } if(!slots.Wait(0)) { client.Dispose(); continue; } _=Forward(client); } }
    private async Task Forward(TcpClient client) {
        using(client) using(CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) using(TcpClient local=new TcpClient()) {
            // The whole connection gets 60 seconds, and the TLS handshake gets its own 5-second
            // limit inside that.
            deadline.CancelAfter(TimeSpan.FromSeconds(60)); try {
                using SslStream tls=new SslStream(client.GetStream(),false); using(CancellationTokenSource handshake=CancellationTokenSource.CreateLinkedTokenSource(deadline.Token)) { handshake.CancelAfter(TimeSpan.FromSeconds(5)); await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions{ServerCertificate=certificate,EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13,ClientCertificateRequired=false,CertificateRevocationCheckMode=X509RevocationMode.NoCheck},handshake.Token); }
                await local.ConnectAsync(IPAddress.Loopback,targetPort,deadline.Token); using NetworkStream target=local.GetStream();
                // The request line stays first, Host points at the loopback target, and Connection
                // is forced to close.
                string[] header=(await ReadHeader(tls,deadline.Token)).Split("\r\n"); List<string> rewritten=new List<string>{header[0],"Host: 127.0.0.1:"+targetPort,"Connection: close"};
                // Empty lines left by the blank line that ends the header are dropped, and a
                // single terminator is written afresh.
                foreach(string line in header.Skip(1)) if(line.Length>0 && !line.StartsWith("Host:",StringComparison.OrdinalIgnoreCase)&&!line.StartsWith("Connection:",StringComparison.OrdinalIgnoreCase)) rewritten.Add(line);
                // When either copy finishes, cancelling the deadline stops the other. Their
                // exceptions are ignored, like every error in this connection.
                await target.WriteAsync(Encoding.ASCII.GetBytes(string.Join("\r\n",rewritten)+"\r\n\r\n"),deadline.Token); Task upload=tls.CopyToAsync(target,81920,deadline.Token); Task download=target.CopyToAsync(tls,81920,deadline.Token); await Task.WhenAny(upload,download); deadline.Cancel(); try { await Task.WhenAll(upload,download); } catch { }
            } catch { } finally { slots.Release(); }
        }
    }
    private static async Task<string> ReadHeader(System.IO.Stream input,CancellationToken cancellation) {
        using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation); deadline.CancelAfter(TimeSpan.FromSeconds(5)); List<byte> data=new List<byte>(); byte[] one=new byte[1];
        // Reading one byte at a time leaves nothing past the blank line consumed, so the body
        // remains for the raw copy. Bytes above 127, an early end of stream, or 16384 bytes
        // without a terminator all throw.
        while(data.Count<16384) { if(await input.ReadAsync(one,deadline.Token)!=1) throw new System.IO.IOException("Incomplete header"); if(one[0]>127) throw new System.IO.IOException("Invalid header"); data.Add(one[0]); if(data.Count>=4 && data[data.Count-4]==13&&data[data.Count-3]==10&&data[data.Count-2]==13&&data[data.Count-1]==10) return Encoding.ASCII.GetString(data.ToArray()); }
        throw new System.IO.IOException("Header too large");
    }
    /// <summary>
    /// Cancelling lifetime also cancels every connection's linked deadline.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); listener.Stop(); }
}
