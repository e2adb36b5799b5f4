using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// Mode values 0 to 2.
    /// </summary>
    internal enum arcList_mode
    {
        arc_none = 0,
        arc_read = 1,
        arc_write = 2
    }

    public enum ft_type
    {
        ft_upload,
        ft_download
    };

    /// <summary>
    /// The peer-to-peer UDP transport that the websocket connection sets up. Both ends exchange
    /// their "ip:port" over the websocket, then send hello datagrams to each other until each has
    /// heard the other. Data then goes as numbered datagrams: each is sent again until the other
    /// end acknowledges it, a repeated one is dropped where it arrives, and the receiver hands the
    /// bytes on in order as one stream.
    /// </summary>
    public class RPCUDPSocket : IDisposable
    {
        // Datagram kinds, the first byte of every datagram.
        private const byte UDP_HELLO = 1;   // + 1 byte: 0 not heard the other end yet, 1 heard it, 2 connected
        private const byte UDP_DATA = 2;    // + 4 bytes sequence number + payload
        private const byte UDP_ACK = 3;     // + 4 bytes: the next sequence number expected
        private const byte UDP_CLOSE = 4;

        private const int MaxPayload = 1200;
        private const int SendWindow = 64;
        private const int RetransmitMs = 250;
        private const int MaxSendTries = 40;         // about 10 s without an answer
        private const int HelloIntervalMs = 100;
        private const int HelloAttempts = 600;       // about 60 s, within the 65 s the window waits
        private const int DefaultReceiveTimeoutMs = 20000;

        public string remotepairinfo = string.Empty;

        private readonly Socket m_socket;
        private readonly object m_lock = new object();
        private readonly object m_sendLock = new object();
        private IPEndPoint m_remoteEndPoint;
        private readonly Stopwatch m_connectWatch = new Stopwatch();
        private volatile bool m_bConnected, m_bConnectionFailed, m_bHeardRemote, m_bClosed, m_bDisposed;
        private int m_nNextSendSeq, m_nAckedSeq, m_nExpectedSeq;
        private readonly Dictionary<int, byte[]> m_OutOfOrder = new Dictionary<int, byte[]>();
        private readonly Queue<byte[]> m_ReceivedChunks = new Queue<byte[]>();
        private int m_nReadOffset, m_nBufferedBytes;

        public bool IsConnected { get { return m_bConnected; } }
        public bool IsConnectionFailed { get { return m_bConnectionFailed; } }
        public int UDPConnectionTime { get; private set; }

        /// <summary>
        /// Binds a UDP socket to port on this machine (0: any free port).
        /// </summary>
        public RPCUDPSocket(int port)
        {
            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_socket.Bind(new IPEndPoint(IPAddress.Any, port));
            m_socket.ReceiveTimeout = 500;
        }

        /// <summary>
        /// This end as "ip:port": the viewer's IPv4 address and the bound port.
        /// </summary>
        public string GetUDPPairInfo()
        {
            string localIP = string.Empty;
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIP = ip.ToString();
                }
            }
            return localIP + ":" + ((IPEndPoint)m_socket.LocalEndPoint).Port;
        }

        /// <summary>
        /// Starts connecting to remotepairinfo and returns at once; IsConnected or
        /// IsConnectionFailed tell how it ends.
        /// </summary>
        public void ConnectToHostUDP()
        {
            int separator = remotepairinfo.LastIndexOf(':');
            m_remoteEndPoint = new IPEndPoint(IPAddress.Parse(remotepairinfo.Substring(0, separator)), int.Parse(remotepairinfo.Substring(separator + 1)));
            RPCViewerDnDLog.WriteLogFile("UDP connecting to " + m_remoteEndPoint);
            m_connectWatch.Restart();
            new Thread(ReceiveLoop) { IsBackground = true, Name = "RPCUDPSocket receive" }.Start();
            new Thread(() =>
            {
                for (int attempt = 0; attempt < HelloAttempts && !m_bConnected && !m_bClosed; attempt++)
                {
                    SendHello();
                    Thread.Sleep(HelloIntervalMs);
                }
                if (!m_bConnected)
                {
                    m_bConnectionFailed = true;
                    RPCViewerDnDLog.WriteLogFile("UDP connection failed: no answer from " + m_remoteEndPoint);
                }
            }) { IsBackground = true, Name = "RPCUDPSocket hello" }.Start();
        }

        /// <summary>
        /// Sends the first size bytes of data and returns when the other end has acknowledged
        /// them all; throws SocketException when the other end stops answering.
        /// </summary>
        public void SendData(byte[] data, int size)
        {
            lock (m_sendLock)
            {
                int count = Math.Max(1, (size + MaxPayload - 1) / MaxPayload);
                byte[][] datagrams = new byte[count][];
                DateTime[] sentAt = new DateTime[count];
                int[] tries = new int[count];
                int firstSeq;
                lock (m_lock)
                {
                    firstSeq = m_nNextSendSeq;
                    m_nNextSendSeq += count;
                }
                for (int i = 0; i < count; i++)
                {
                    int length = Math.Min(MaxPayload, size - i * MaxPayload);
                    datagrams[i] = new byte[5 + length];
                    datagrams[i][0] = UDP_DATA;
                    BitConverter.GetBytes(firstSeq + i).CopyTo(datagrams[i], 1);
                    Buffer.BlockCopy(data, i * MaxPayload, datagrams[i], 5, length);
                }
                int nextToSend = 0;
                lock (m_lock)
                {
                    while (true)
                    {
                        if (!m_bConnected)
                        {
                            throw new SocketException((int)SocketError.NotConnected);
                        }
                        int acked = m_nAckedSeq - firstSeq;
                        if (acked >= count)
                        {
                            return;
                        }
                        DateTime now = DateTime.UtcNow;
                        for (int i = acked; i < nextToSend; i++)
                        {
                            if ((now - sentAt[i]).TotalMilliseconds >= RetransmitMs)
                            {
                                if (tries[i] >= MaxSendTries)
                                {
                                    RPCViewerDnDLog.WriteLogFile("UDP send failed: no acknowledgement from " + m_remoteEndPoint);
                                    throw new SocketException((int)SocketError.TimedOut);
                                }
                                SendDatagram(datagrams[i]);
                                sentAt[i] = now;
                                tries[i]++;
                            }
                        }
                        for (; nextToSend < count && nextToSend - acked < SendWindow; nextToSend++)
                        {
                            SendDatagram(datagrams[nextToSend]);
                            sentAt[nextToSend] = now;
                            tries[nextToSend] = 1;
                        }
                        Monitor.Wait(m_lock, RetransmitMs / 5);
                    }
                }
            }
        }

        /// <summary>
        /// Fills buffer with exactly the next size bytes of the stream. timeout -1 waits without
        /// limit, a positive timeout that many milliseconds and 0 20 s; then it throws
        /// SocketException, as it does at once when the connection has ended.
        /// </summary>
        public void RecieveDataAsBinary(ref byte[] buffer, int size, int timeout)
        {
            int waitMs = timeout < 0 ? Timeout.Infinite : (timeout == 0 ? DefaultReceiveTimeoutMs : timeout);
            Stopwatch waited = Stopwatch.StartNew();
            lock (m_lock)
            {
                while (m_nBufferedBytes < size)
                {
                    if (!m_bConnected)
                    {
                        throw new SocketException((int)SocketError.NotConnected);
                    }
                    int remaining = waitMs == Timeout.Infinite ? Timeout.Infinite : waitMs - (int)waited.ElapsedMilliseconds;
                    if (waitMs != Timeout.Infinite && remaining <= 0)
                    {
                        RPCViewerDnDLog.WriteLogFile("UDP receive timeout after " + waitMs + " ms");
                        throw new SocketException((int)SocketError.TimedOut);
                    }
                    Monitor.Wait(m_lock, remaining);
                }
                int filled = 0;
                while (filled < size)
                {
                    byte[] chunk = m_ReceivedChunks.Peek();
                    int length = Math.Min(size - filled, chunk.Length - m_nReadOffset);
                    Buffer.BlockCopy(chunk, m_nReadOffset, buffer, filled, length);
                    filled += length;
                    m_nReadOffset += length;
                    if (m_nReadOffset == chunk.Length)
                    {
                        m_ReceivedChunks.Dequeue();
                        m_nReadOffset = 0;
                    }
                }
                m_nBufferedBytes -= size;
            }
        }

        /// <summary>
        /// Ends the connection and tells the other end so.
        /// </summary>
        public void CloseConnection()
        {
            if (m_remoteEndPoint != null && m_bConnected)
            {
                SendDatagram(new byte[] { UDP_CLOSE });
            }
            SetClosed();
            RPCViewerDnDLog.WriteLogFile("UDP connection closed");
        }

        public void Dispose()
        {
            SetClosed();
            m_bDisposed = true;
            m_socket.Close();
        }

        private void SetClosed()
        {
            lock (m_lock)
            {
                m_bClosed = true;
                m_bConnected = false;
                Monitor.PulseAll(m_lock);
            }
        }

        private void SetConnected()
        {
            if (!m_bConnected && !m_bClosed)
            {
                UDPConnectionTime = (int)Math.Ceiling(m_connectWatch.Elapsed.TotalMilliseconds);
                m_bConnected = true;
                RPCViewerDnDLog.WriteLogFile("UDP connected to " + m_remoteEndPoint + " in " + UDPConnectionTime + " ms");
            }
        }

        private void SendHello()
        {
            SendDatagram(new byte[] { UDP_HELLO, (byte)(m_bConnected ? 2 : (m_bHeardRemote ? 1 : 0)) });
        }

        private void SendDatagram(byte[] datagram)
        {
            try
            {
                m_socket.SendTo(datagram, m_remoteEndPoint);
            }
            catch (Exception ex)
            {
                // A lost datagram is sent again; the sender gives up only when no answer comes.
                RPCViewerDnDLog.WriteLogFile("UDP SendTo failed: " + ex.Message);
            }
        }

        private void ReceiveLoop()
        {
            byte[] datagram = new byte[65536];
            while (!m_bDisposed)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = m_socket.ReceiveFrom(datagram, ref sender);
                }
                catch (SocketException)
                {
                    // Timeouts, and the reset that an unanswered datagram can bring back on Windows.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                if (length < 1 || !sender.Equals(m_remoteEndPoint))
                {
                    continue;
                }
                switch (datagram[0])
                {
                    case UDP_HELLO:
                        if (length < 2)
                        {
                            break;
                        }
                        m_bHeardRemote = true;
                        if (datagram[1] >= 1)
                        {
                            SetConnected();
                        }
                        // Answered until the other end says it is connected.
                        if (datagram[1] < 2)
                        {
                            SendHello();
                        }
                        break;
                    case UDP_DATA:
                        if (length >= 5)
                        {
                            ReceiveData(datagram, length);
                        }
                        break;
                    case UDP_ACK:
                        if (length >= 5)
                        {
                            lock (m_lock)
                            {
                                int ack = BitConverter.ToInt32(datagram, 1);
                                if (ack - m_nAckedSeq > 0)
                                {
                                    m_nAckedSeq = ack;
                                    Monitor.PulseAll(m_lock);
                                }
                            }
                        }
                        break;
                    case UDP_CLOSE:
                        RPCViewerDnDLog.WriteLogFile("UDP connection closed by the other end");
                        SetClosed();
                        break;
                }
            }
        }

        private void ReceiveData(byte[] datagram, int length)
        {
            // The other end sends data only once it has heard this end.
            SetConnected();
            int seq = BitConverter.ToInt32(datagram, 1);
            byte[] payload = new byte[length - 5];
            Buffer.BlockCopy(datagram, 5, payload, 0, payload.Length);
            int ack;
            lock (m_lock)
            {
                int ahead = seq - m_nExpectedSeq;
                if (ahead == 0)
                {
                    AppendReceived(payload);
                    while (m_OutOfOrder.TryGetValue(m_nExpectedSeq, out payload))
                    {
                        m_OutOfOrder.Remove(m_nExpectedSeq);
                        AppendReceived(payload);
                    }
                    Monitor.PulseAll(m_lock);
                }
                else if (ahead > 0 && ahead < SendWindow && !m_OutOfOrder.ContainsKey(seq))
                {
                    m_OutOfOrder.Add(seq, payload);
                }
                // A datagram behind m_nExpectedSeq is a repeat and is dropped; the acknowledgement
                // below tells the sender again.
                ack = m_nExpectedSeq;
            }
            byte[] ackDatagram = new byte[5];
            ackDatagram[0] = UDP_ACK;
            BitConverter.GetBytes(ack).CopyTo(ackDatagram, 1);
            SendDatagram(ackDatagram);
        }

        private void AppendReceived(byte[] payload)
        {
            m_ReceivedChunks.Enqueue(payload);
            m_nBufferedBytes += payload.Length;
            m_nExpectedSeq++;
        }
    }
}
