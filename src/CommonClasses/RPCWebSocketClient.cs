/*
 * Wraps a websocket-sharp client so that callers can send text or binary messages and collect
 * received ones by polling. The websocket's event handlers run on the library's threads and feed
 * two concurrent queues, one for binary messages and one for text. The receive methods sleep in 50
 * ms steps until their queue holds an item. The connection counts as up only after the server
 * sends a text message carrying a 202 success code, and a 404 error code marks it down and raises
 * onDisconnected. In drag-and-drop or copy-and-paste modes, a receive timeout or a failed
 * disconnect notice ends the process.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Net;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Security.Authentication;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// The numeric values equal those of the same-named System.Net.SecurityProtocolType members;
    /// the constructor below uses SslProtocols values instead.
    /// </summary>
    internal enum SslProtocolsHack
    {
        Tls = 192,
        Tls11 = 768,
        Tls12 = 3072
    }
    public class RPCNinjaWebSocketClient
    {
        WebSocket ws;
        /// <summary>
        /// Lock object taken around queuing binary messages in Ws_OnMessage; it is created in the
        /// constructor together with the queues.
        /// </summary>
        object _handle;
        ConcurrentQueue<byte[]> _binaryMessageQueue;
        ConcurrentQueue<string> _textMessageQueue;
        /// <summary>
        /// Set true only by the server's 202 text message, and set false by a close, an error, a
        /// 404 message or CloseConnection; CheckIfConnected and ReceiveDataForBroker decide on it.
        /// </summary>
        public bool isConnected;

        /// <summary>
        /// Raised with a null sender and null args when a 404 message arrives; with no subscriber
        /// the call throws NullReferenceException, which Ws_OnMessage catches.
        /// </summary>
        public event EventHandler onDisconnected;

        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors is None, so any chain, name or
        /// missing-certificate error rejects the handshake, and an exception is logged and also
        /// rejects it.
        /// </summary>
        public  static bool ValidateServerCertificate(object sender, X509Certificate
        certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                {
                    RPCViewerDnDLog.WriteLogFile("Certificate validation success");
                    return true;
                }
                else
                {
                    RPCViewerDnDLog.WriteLogFile("Certificate validation error");
                    return false;
                }
            }
            catch (Exception ex)
            {
                RPCViewerDnDLog.WriteLogFile("Exception @ ValidateServerCertificate [" + ex.ToString() + "]");
            }
            return false;
        }
        /// <summary>
        /// Builds the websocket, wires its handlers and queues, allows TLS 1.0 to 1.2, goes through
        /// the proxy when urlProxy is not null, and then connects.
        /// </summary>
        public RPCNinjaWebSocketClient(string url, string urlProxy, string usernameProxy, string passwordProxy, bool broker = false)
        {     
            var securityProtocolType = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            // This callback is process-wide on ServicePointManager, so every new client replaces
            // it for all HTTPS traffic in the process. websocket-sharp does not read it, so the
            // websocket gets the same callback on its own SSL configuration below.
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
            ws = new WebSocket(url);
            if (ws != null)
            {
             
                _handle = new Object();
                
                ws.OnOpen += Ws_OnOpen;
                ws.OnMessage += Ws_OnMessage;
                ws.OnError += Ws_OnError;
                ws.OnClose += Ws_OnClose;
               
                // The queues are filled on websocket-sharp's event threads and drained by the
                // polling receive methods on caller threads, so both must be concurrent.
                _binaryMessageQueue = new ConcurrentQueue<byte[]>();
                _textMessageQueue = new ConcurrentQueue<string>();
                ws.SslConfiguration.EnabledSslProtocols = securityProtocolType;
                ws.SslConfiguration.ServerCertificateValidationCallback = ValidateServerCertificate;
                if (urlProxy != null)
                {
                    ws.SetProxy(urlProxy, usernameProxy, passwordProxy);
                }

                // Even when the handshake succeeds, isConnected stays false until the server's 202
                // text message arrives; Ws_OnOpen does not set it.
                ws.Connect();
            }
            else
            {
                isConnected = false;
            }

           
        }
      
        private void Ws_OnClose(object sender, CloseEventArgs e)
        {
            isConnected = false;
        }

        /// <summary>
        /// An error marks the connection down but neither closes the websocket nor raises
        /// onDisconnected.
        /// </summary>
        private void Ws_OnError(object sender, ErrorEventArgs e)
        {
            isConnected = false;
        }

        /// <summary>
        /// Runs on the websocket's receive thread. Binary frames are queued for
        /// RecieveDataAsBinary. Text is matched by substring and not parsed as JSON: a 202 success
        /// code connects, a 404 error code disconnects, and neither is queued, while any other text
        /// is queued for the string receivers.
        /// </summary>
        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            if (e.IsBinary)
            {
                lock (_handle)
                {
                    try
                    {
                        if (e.RawData != null)
                        {
                            _binaryMessageQueue.Enqueue(e.RawData);
                        }
                        else
                        {
                            RPCViewerDnDLog.WriteLogFile("e.Rawdata is null");
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        RPCViewerDnDLog.WriteLogFile("Raw data len " + e.RawData.Length.ToString() + "_binaryMessageQueue len " + _binaryMessageQueue.Count.ToString() + " exception: " + ex.ToString());
                        // The new ArgumentException carries no message or inner exception and
                        // leaves the handler; every other exception stops here after logging.
                        throw new ArgumentException();
                    }
                    catch (Exception ex)
                    {
                        RPCViewerDnDLog.WriteLogFile("Raw data len " + e.RawData.Length.ToString() + " exception: " + ex.ToString());
                    }
                }
            }
            else if (e.IsText)
            {
                RPCViewerDnDLog.WriteLogFile("msg : " + e.Data);
                // The match needs the exact quoted text, so a code sent as a JSON number, or with
                // spaces around the colon, would fall through to the text queue.
                if (e.Data.Contains("\"success_code\":\"202\""))
                {
                    isConnected = true;
                }
                else if (e.Data.Contains("\"error_code\":\"404\""))
                {
                    isConnected = false;
                    try
                    {
                        onDisconnected(null, null);
                    }
                    catch (Exception ex1)
                    {
                        {
                            RPCViewerDnDLog.WriteLogFile("Exception in ws_OnMessage.... " + ex1.ToString());
                            {
                                // A failed disconnect notice ends the process only in the
                                // drag-and-drop and copy-and-paste modes; otherwise it is only
                                // logged.
                                if (App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste || App.H2VdragAndDrop)
                                {
                                    RPCViewerDnDLog.WriteLogFile("Exit after exception");
                                    Environment.Exit(0);
                                    System.Windows.Application.Current.Shutdown();
                                }
                            }
                        }
                    }
                }
                else
                    _textMessageQueue.Enqueue(e.Data);
            }
        }

        private void Ws_OnOpen(object sender, EventArgs e)
        {
        }
     
        /// <summary>
        /// Returns the next whole binary message as the server sent it; it has no size argument, so
        /// callers get whatever length arrived.
        /// </summary>
        public byte[] RecieveDataAsBinary(int nTimeout = 0)
        {           
            if (nTimeout > -1)
            {
                int nTime = 0;//threshold waiting period
                // Worked example: an nTimeout of 5000 is over 2000 and becomes 100 polls of 50 ms,
                // about 5 s. Zero or any value up to 2000 becomes 400 polls, about 20 s. The wait
                // fails once the poll count passes that limit.
                nTimeout = nTimeout > 2000 ? nTimeout / 50 : 400;
                while (_binaryMessageQueue.Count <= 0)
                {
                    nTime++;
                    System.Threading.Thread.Sleep(50);
                    if (nTime > nTimeout)
                    {
                        RPCViewerDnDLog.WriteLogFile("timeout exception in RDAB " + nTime + " > " + nTimeout);
                        // Outside the drag-and-drop and copy-and-paste modes a timeout surfaces as
                        // SocketException; inside them the process exits instead of throwing.
                        if (!App.H2VdragAndDrop && !App.dragAndDrop && !App.H2VCopyAndPaste && !App.CopyAndPaste)
                        {
                            throw new System.Net.Sockets.SocketException();
                        }
                        else if(App.H2VdragAndDrop || App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste)                                                
                        {
                            Environment.Exit(0);
                            System.Windows.Application.Current.Shutdown();
                        }
                    }
                }
                byte[] bytes = null;
                _binaryMessageQueue.TryDequeue(out bytes);
                return bytes;
            }
            else
            {
                // A negative nTimeout polls without limit and never checks isConnected, so it
                // keeps waiting after the connection has ended.
                while (_binaryMessageQueue.Count <= 0)
                {
                    Thread.Sleep(50);
                }
                byte[] bytes = null;
                _binaryMessageQueue.TryDequeue(out bytes);
                return bytes;
            }
        }
        /// <summary>
        /// Waits for the next text message that is not a 202 or 404 notice. It returns null as soon
        /// as the connection is marked down while the queue is empty, and throws SocketException
        /// after 400 polls of 50 ms, about 20 s. An already queued message is returned even when
        /// disconnected.
        /// </summary>
        public String ReceiveDataForBroker()
        {      
            string msg = string.Empty;
            int nTime = 0;
            while (_textMessageQueue.Count <= 0)
            {
                nTime++;
                if (!isConnected)
                {
                    return null;
                }
                if (nTime > 400)
                {                   
                    throw new System.Net.Sockets.SocketException();
                }
                System.Threading.Thread.Sleep(50);
            }
            _textMessageQueue.TryDequeue(out msg);
            return msg;
        }
        /// <summary>
        /// Polls the text queue every 50 ms without limit and without checking isConnected.
        /// </summary>
        public String RecieveDataAsString(int nTimeout = 0)
        {
            {
                string msg = string.Empty;
                while (_textMessageQueue.Count <= 0)
                {
                    Thread.Sleep(50);
                }
                _textMessageQueue.TryDequeue(out msg);
                return msg;
            }
        }

        /// <summary>
        /// Method to Send Data in String format
        /// </summary>
        /// <param name="strData"></param>
        /// <returns></returns>
        public bool SendData(string strData)
        {
          
            if (strData == null)
            {
                RPCViewerDnDLog.WriteLogFile("Send: strData is null");
                return false;

            }
            // Two tries in a row with no delay between them; only a second
            // InvalidOperationException ends in SocketException, and a null string returns false
            // without trying.
            if (!TrySend(() => ws.Send(strData)))
            {
                if (!TrySend(() => ws.Send(strData)))
                {
                    RPCViewerDnDLog.WriteLogFile("String Send Failed... readyState of socket is "+ws.ReadyState);                                       
                    throw new System.Net.Sockets.SocketException();                    
                }
                
            }
           
           
            return true;
        }
        /// <summary>
        /// Method to Send Data in Bytes format.
        /// </summary>
        /// <param name="byteData"></param>
        /// <returns></returns>
        public bool SendData(byte[] byteData)
        {

            if (byteData == null)
            {
                RPCViewerDnDLog.WriteLogFile("Send: byteData is null");
                return false;
            }
            if (!TrySend(() => ws.Send(byteData)))
            {
                if (!TrySend(() => ws.Send(byteData)))
                {
                   RPCViewerDnDLog.WriteLogFile("Bytes Send Failed... readyState of socket is " + ws.ReadyState);                    
                   throw new System.Net.Sockets.SocketException();                    
                }
                
            }
            return true;
        }
        /// <summary>
        /// websocket-sharp's Send throws InvalidOperationException when the connection is not
        /// open; that counts as one failed send.
        /// </summary>
        private bool TrySend(Action send)
        {
            try
            {
                send();
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears isConnected here directly rather than relying on Ws_OnClose.
        /// </summary>
        public void CloseConnection()
        {
            ws.Close();
            isConnected = false;
        }

      
    }
}
