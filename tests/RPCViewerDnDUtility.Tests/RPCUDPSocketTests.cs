/*
 * Pairs two RPCUDPSocket ends on loopback, each given the other's address through remotepairinfo.
 * The tests check that a 100000-byte stream crosses both ways intact and in order, including
 * through a relay that drops and repeats datagrams. They also check that a receive times out when
 * nothing comes, and that closing one end makes both ends' calls throw SocketException. The
 * constructor connects a fresh pair for each test, and Dispose closes both.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RPCViewerDnDUtility.CommonClasses;
using Xunit;

namespace RPCViewerDnDUtility.Tests
{
    public class RPCUDPSocketTests : IDisposable
    {
        private readonly RPCUDPSocket viewer = new RPCUDPSocket(0);
        private readonly RPCUDPSocket host = new RPCUDPSocket(0);

        public RPCUDPSocketTests()
        {
            viewer.remotepairinfo = "127.0.0.1:" + Port(host);
            host.remotepairinfo = "127.0.0.1:" + Port(viewer);
            // Both ends must call ConnectToHostUDP; the loop then polls until both report
            // connected or 10 seconds pass.
            viewer.ConnectToHostUDP();
            host.ConnectToHostUDP();
            Stopwatch waited = Stopwatch.StartNew();
            while (!(viewer.IsConnected && host.IsConnected) && waited.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(10);
            }
            Assert.True(viewer.IsConnected && host.IsConnected, "the two ends did not connect");
            Assert.False(viewer.IsConnectionFailed);
            // The connection time is held to the same 10-second bound as the wait.
            Assert.InRange(viewer.UDPConnectionTime, 1, 10000);
        }

        public void Dispose()
        {
            viewer.Dispose();
            host.Dispose();
        }

        private static int Port(RPCUDPSocket socket)
        {
            string pair = socket.GetUDPPairInfo();
            return int.Parse(pair.Substring(pair.LastIndexOf(':') + 1));
        }

        private static void Cross(RPCUDPSocket from, RPCUDPSocket to, int seed)
        {
            // 100000 bytes is more than a single IPv4 UDP datagram can carry, so the payload has
            // to be split and reassembled.
            byte[] payload = new byte[100000];
            new Random(seed).NextBytes(payload);
            // Sent as a header and a chunk, as SocketCommunication.Send hands them on.
            from.SendData(BitConverter.GetBytes(payload.Length), 4);
            from.SendData(payload, payload.Length);

            byte[] header = new byte[4];
            to.RecieveDataAsBinary(ref header, 4, 0);
            Assert.Equal(payload.Length, BitConverter.ToInt32(header, 0));
            byte[] received = new byte[payload.Length];
            int offset = 0;
            // The reads total 1 + 999 + 7000 + 91000 + 1000 = 100000 and are cut differently from
            // the two sends, so reassembly across datagram boundaries is tested.
            foreach (int piece in new[] { 1, 999, 7000, 91000, 1000 })
            {
                byte[] part = new byte[piece];
                to.RecieveDataAsBinary(ref part, piece, -1);
                Buffer.BlockCopy(part, 0, received, offset, piece);
                offset += piece;
            }
            Assert.Equal(payload, received);
        }

        [Fact]
        public void PayloadLargerThanADatagramCrossesEachWayIntactAndInOrder()
        {
            Cross(viewer, host, 1);
            Cross(host, viewer, 2);
        }

        [Fact]
        public void LostAndRepeatedDatagramsStillGiveTheStreamOnceAndInOrder()
        {
            using (LossyRelay relay = new LossyRelay())
            using (RPCUDPSocket viewerEnd = new RPCUDPSocket(0))
            using (RPCUDPSocket hostEnd = new RPCUDPSocket(0))
            {
                // The relay forwards to each end's real port, while each end is pointed at the
                // relay's matching side.
                relay.Start(Port(viewerEnd), Port(hostEnd));
                viewerEnd.remotepairinfo = "127.0.0.1:" + relay.ViewerSidePort;
                hostEnd.remotepairinfo = "127.0.0.1:" + relay.HostSidePort;
                viewerEnd.ConnectToHostUDP();
                hostEnd.ConnectToHostUDP();
                Stopwatch waited = Stopwatch.StartNew();
                while (!(viewerEnd.IsConnected && hostEnd.IsConnected) && waited.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(10);
                }
                Cross(viewerEnd, hostEnd, 3);
                Cross(hostEnd, viewerEnd, 4);
                // With count shared by both directions, datagrams 7, 14, 21 and so on are dropped,
                // and 5, 10, 15 and so on are sent twice; number 35 is only dropped, because the
                // drop check comes first.
                Assert.True(relay.Dropped > 0 && relay.Repeated > 0);
            }
        }

        /// <summary>
        /// Passes datagrams between two ends, dropping every seventh and sending every fifth twice.
        /// </summary>
        private sealed class LossyRelay : IDisposable
        {
            private readonly UdpClient viewerSide = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            private readonly UdpClient hostSide = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            /// <summary>
            /// One counter for both directions; Interlocked keeps the two relay threads from losing
            /// increments.
            /// </summary>
            private int count;
            public int Dropped, Repeated;

            public int ViewerSidePort { get { return ((IPEndPoint)viewerSide.Client.LocalEndPoint).Port; } }
            public int HostSidePort { get { return ((IPEndPoint)hostSide.Client.LocalEndPoint).Port; } }

            public void Start(int viewerPort, int hostPort)
            {
                Pass(viewerSide, hostSide, new IPEndPoint(IPAddress.Loopback, hostPort));
                Pass(hostSide, viewerSide, new IPEndPoint(IPAddress.Loopback, viewerPort));
            }

            private void Pass(UdpClient from, UdpClient to, IPEndPoint target)
            {
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            IPEndPoint source = null;
                            // Blocks until a datagram arrives; closing the client in Dispose makes
                            // it throw, which ends the thread.
                            byte[] datagram = from.Receive(ref source);
                            int n = Interlocked.Increment(ref count);
                            if (n % 7 == 0)
                            {
                                Interlocked.Increment(ref Dropped);
                                continue;
                            }
                            to.Send(datagram, datagram.Length, target);
                            if (n % 5 == 0)
                            {
                                Interlocked.Increment(ref Repeated);
                                to.Send(datagram, datagram.Length, target);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Closed at the end of the test.
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                viewerSide.Close();
                hostSide.Close();
            }
        }

        [Fact]
        public void ReceiveTimesOutWhenNothingComesAndFailsAtOnceOnceTheOtherEndCloses()
        {
            byte[] buffer = new byte[4];
            Stopwatch waited = Stopwatch.StartNew();
            // Nothing was sent, so a 300 ms receive must throw; the 250 to 5000 ms range allows
            // for timer slack.
            Assert.Throws<SocketException>(() => viewer.RecieveDataAsBinary(ref buffer, 4, 300));
            Assert.InRange(waited.ElapsedMilliseconds, 250, 5000);

            // The host's 0x8A: the connection ends, and both ends' callers get SocketException.
            host.CloseConnection();
            waited.Restart();
            // Waits up to 5 seconds for the viewer to see the close.
            while (viewer.IsConnected && waited.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
            }
            Assert.False(viewer.IsConnected);
            // After the close, both a receive on the viewer and a send on the host fail.
            Assert.Throws<SocketException>(() => viewer.RecieveDataAsBinary(ref buffer, 4, -1));
            Assert.Throws<SocketException>(() => host.SendData(buffer, 4));
        }
    }
}
