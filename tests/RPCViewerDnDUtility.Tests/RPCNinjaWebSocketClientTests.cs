/*
 * Stands up a loopback TLS listener that presents a self-signed certificate. It then checks that
 * the websocket client refuses it: no upgrade request ever arrives and the client reports itself
 * not connected. The relay runs on its own thread, so the client can be created on the test
 * thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using RPCViewerDnDUtility.CommonClasses;
using Xunit;

namespace RPCViewerDnDUtility.Tests
{
    public class RPCNinjaWebSocketClientTests
    {
        [Fact]
        public void RelayWithAnUntrustedCertificateNeverGetsTheUpgradeRequest()
        {
            // relay.pfx holds a self-signed certificate that no trust store knows.
            X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "relay.pfx"), "");
            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string request = null;
            Thread relay = new Thread(() =>
            {
                using (TcpClient accepted = listener.AcceptTcpClient())
                using (SslStream tls = new SslStream(accepted.GetStream()))
                {
                    try
                    {
                        // Throws when the client abandons the handshake, which leaves request
                        // null.
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                        byte[] buffer = new byte[4096];
                        request = Encoding.ASCII.GetString(buffer, 0, tls.Read(buffer, 0, buffer.Length));
                    }
                    catch (Exception)
                    {
                        // The viewer dropped the handshake.
                    }
                }
            });
            relay.Start();

            RPCNinjaWebSocketClient client = new RPCNinjaWebSocketClient("wss://localhost:" + port + "/proxy/connect", null, null, null);
            // The relay thread ends once the handshake fails or a request is read; Join caps the
            // wait at 20 seconds.
            Assert.True(relay.Join(20000), "the relay did not finish");
            // Stops accepting and frees the port.
            listener.Stop();

            Assert.Null(request);
            Assert.False(client.isConnected);
        }
    }
}
