/*
 * Routes the program's blocking sends and receives to one of three transports, held by one shared
 * instance: a LAN TCP socket, the websocket client or the UDP peer socket. Callers first hand each
 * transport in through SetSocketObject, then call Send and Receive, which pick the transport from
 * App.connType and, for data transfers, from App.IsUdpConnection. The connection checks only
 * report which transports are up and never reconnect anything.
 */
using System.Net.Sockets;
using System.Windows;


namespace RPCViewerDnDUtility.CommonClasses
{
    public class SocketCommunication
    {
        #region Singleton  pattern
        /// <summary>
        /// Created on the first read of GetInstance; because the constructor is public, other
        /// instances can exist beside it, each with its own, initially null, transports.
        /// </summary>
        private static SocketCommunication instance;

        /// <summary>
        /// Each transport field stays null until SetSocketObject supplies it; Send and Receive skip
        /// a null transport, sometimes with a log line, rather than throw.
        /// </summary>
        Socket m_lanSock;
        RPCNinjaWebSocketClient m_WebSock;
        RPCUDPSocket m_UDPSock;

        public SocketCommunication()
        {
        }

        public static SocketCommunication GetInstance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SocketCommunication();
                }

                return instance;
            }
        }
        #endregion
        /// <summary>
        /// Each overload replaces only its own transport and leaves the others set, so a later call
        /// drops the earlier socket without closing it.
        /// </summary>
        public void SetSocketObject(Socket sock)
        {
            m_lanSock = sock;            
        }
        public void SetSocketObject(RPCNinjaWebSocketClient webSock)
        {
            m_WebSock = webSock;
        }
        public void SetSocketObject(RPCUDPSocket udpSock)
        {
            m_UDPSock = udpSock;
        }

        /// <summary>
        /// Function that checks if any of the sockets is connected
        /// </summary>
        /// <returns></returns>
        public bool CheckIfConnected()
        {
            // True when any one of the three transports reports connected; a websocket counts only
            // after its server's 202 message.
            bool bStatusLAN = false;
            bool bStatusWeb1 = false;          
            bool bStatusWeb3 = false;

            if (m_lanSock != null)
            {
                if (m_lanSock.Connected == true)
                {
                    bStatusLAN = true;
                }
            }

            if (m_WebSock != null)
            {
                if(m_WebSock.isConnected)
                {
                    bStatusWeb1 = true;
                }                
            }
         
            if (m_UDPSock != null)
            {
                if (m_UDPSock.IsConnected)
                {
                    bStatusWeb3 = true;
                }
            }
            return bStatusLAN | bStatusWeb1  | bStatusWeb3 ;
        }

        /// <summary>
        /// Check if socket1 connected
        /// </summary>
        /// <returns></returns>
        public bool CheckIfWebSock1Connected()
        {
            if (m_WebSock != null)
            {
                if (m_WebSock.isConnected)
                {
                    return true;
                }
                
                // When the websocket is down, the proxy ping only adds its result to the log; any
                // exception from the ping is ignored, and the method still returns false.
                try
                {
                    bool pingReply = App.PingHost(App.proxy);
                    RPCViewerDnDLog.WriteLogFile("CheckIfWebSock1Connected Ping to Proxy : " + App.proxy + " is " + pingReply);                    
                }                
                catch (System.Exception) { }               
            }
            RPCViewerDnDLog.WriteLogFile("CheckIfWebSock1Connected : Failed");
            return false;
        }

        /// <summary>
        /// Check if socket3 connected
        /// </summary>
        /// <returns></returns>
        public bool CheckIfUdpSock1Connected()
        {
            if (m_UDPSock != null)
            {
                if (m_UDPSock.IsConnected)
                {
                    return true;
                }
            }
            RPCViewerDnDLog.WriteLogFile("CheckIfUdpSock1Connected : Failed");
            return false;
        }


        /// <summary>
        /// To recieve data from an already connected socket. 
        /// </summary>
        /// <param name="ArrToSend"></param>
        /// <param name="SizeToSend"></param>
        /// <returns></returns>
        #region Receive
        public void Receive(ref byte[] ArrToSend, int SizeToSend, int timeOut = 0, bool transfer = false)
        {
          
            // SizeR counts the bytes still missing, and each read writes at SizeToSend - SizeR.
            // For a SizeToSend of 10000, a first read of 4000 leaves SizeR at 6000, and the next
            // read fills from offset 4000.
            int SizeR = SizeToSend;
            // A size of zero or less returns at once with the buffer unchanged.
            if (SizeToSend > 0)
            {
                // connType 1 or 3 reads the TCP socket, and 2, 4 or 5 read the UDP socket or the
                // websocket; any other value reads nothing and returns.
                if (App.connType == 1 || App.connType == 3)
                {
                    if (m_lanSock != null)
                    {
                        {
                            if (timeOut < 0)//socket buffering during large transfers sometimes overflows as the receive does not read the data fast enough or as fast as data is being received - to handle in a blocking way this receive in chunks until all data is received 
                            {
                                // A ReceiveTimeout of 0 means no limit for Socket.Receive, so this
                                // branch blocks until the whole size arrives or the connection
                                // fails.
                                m_lanSock.ReceiveTimeout = 0;
                                do
                                {
                                    int offset = SizeToSend - SizeR;

                                    if (offset < 0)
                                    {
                                        if (App.TestingLogEnable)
                                        RPCViewerDnDLog.WriteLogFile("Error: Data Received More than Required");
                                        return;
                                    }

                                    int x = m_lanSock.Receive(ArrToSend, offset, SizeR, SocketFlags.None);
                                    // A return of zero means the peer closed before the buffer
                                    // was filled, which the caller sees as a SocketException.
                                    if (x <= 0)
                                        throw new SocketException((int)SocketError.ConnectionReset);
                                    SizeR = SizeR - x;

                                } while (SizeR > 0);
                            }
                            else
                            {
                                // The 20 s limit applies to each Receive call and not to the whole
                                // size; a read that waits longer throws SocketException.
                                m_lanSock.ReceiveTimeout = 20000;
                                do
                                {
                                    int offset = SizeToSend - SizeR;

                                    if (offset < 0)
                                    {
                                        if (App.TestingLogEnable)
                                        RPCViewerDnDLog.WriteLogFile("Error: Data Received More than Required");
                                        return;
                                    }
                                    int x = 0;
                                    x = m_lanSock.Receive(ArrToSend, offset, SizeR, SocketFlags.None);
                                    if (x <= 0)
                                        throw new SocketException((int)SocketError.ConnectionReset);

                                    SizeR -= x;
                                } while (SizeR > 0);
                            }
                        }

                    }
                    else
                    {
                        RPCViewerDnDLog.WriteLogFile("LAN: Socket null");                      
                    }

                }
                else if ((App.connType == 2) || (App.connType == 4) || (App.connType == 5))
                {                     
                    // The UDP socket is read only for transfers and only when the UDP connection
                    // is in use; all other traffic stays on the websocket.
                    if(transfer && App.IsUdpConnection)
                    {
                        if (m_UDPSock != null)
                        {
                            if (timeOut < 0)
                            {
                               
                                // Fills exactly SizeToSend bytes into the caller's array; a
                                // negative timeOut waits without limit, and every other value uses
                                // the UDP socket's 20 s default.
                                m_UDPSock.RecieveDataAsBinary(ref ArrToSend, SizeToSend, -1);
                            }
                            else
                            {
                                
                                m_UDPSock.RecieveDataAsBinary(ref ArrToSend, SizeToSend, 0);
                            }
                        }
                        else
                        {
                            RPCViewerDnDLog.WriteLogFile("UDPSOCK 1 : Socket null");
                        }
                    }
                    else
                    {
                        if (m_WebSock != null)
                        {
                            if (timeOut < 0)
                            {                              
                                // This path replaces ArrToSend with the whole next binary message,
                                // whatever its length, so SizeToSend only decides whether a read
                                // happens. A timeOut of zero or more is not passed on, which gives
                                // the websocket's default wait of about 20 s.
                                ArrToSend = m_WebSock.RecieveDataAsBinary(-1);
                            }
                            else
                            {                              
                                ArrToSend = m_WebSock.RecieveDataAsBinary();
                            }
                        }
                        else
                        {
                            RPCViewerDnDLog.WriteLogFile("WEBSOCK : Socket null");
                        }                       
                    }                 
                }
            }
        }
        #endregion
       

        /// <summary>
        /// To Send data to an an alteady connected socket.
        /// </summary>
        /// <param name="ArrToSend"></param>
        /// <param name="SizeToSend"></param>
        /// <returns></returns>
        #region Send
        public void Send(byte[] ArrToSend, int SizeToSend, bool transfer = false)
        {
            // Chooses a transport the same way as Receive; nothing is sent for a size of zero or
            // less or for any other connType.
            if (SizeToSend > 0)
            {
                if (App.connType == 1 || App.connType == 3)
                {

                    if (m_lanSock != null)
                    {
                        // Sends the first SizeToSend bytes; a null TCP socket is skipped without a
                        // log line.
                        m_lanSock.Send(ArrToSend, SizeToSend, SocketFlags.None);
                    }
                }
                else if ((App.connType == 2) || (App.connType == 4) ||(App.connType == 5))
                {
                    if(transfer && App.IsUdpConnection)
                    {
                        if (m_UDPSock != null)
                        {                           
                            // Returns only after the peer has acknowledged every byte, and throws
                            // SocketException when the peer stops answering.
                            m_UDPSock.SendData(ArrToSend, SizeToSend);
                        }
                        else
                        {
                            RPCViewerDnDLog.WriteLogFile("UDPSOCK : Socket null");
                        }
                    }
                    else
                    {
                        // The websocket sends the whole array as one binary message rather than
                        // only SizeToSend bytes, and its SendData throws SocketException after two
                        // failed tries; a null websocket is skipped silently.
                        if (m_WebSock != null)                  
                            m_WebSock.SendData(ArrToSend);                      
                    }
                   
                }

            }
        }
        #endregion
    }

  

    
    
}
