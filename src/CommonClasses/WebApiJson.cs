using System.Collections.Generic;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// The web API's error answer to a transfer-log upload, read through JavaScriptSerializer.
    /// </summary>
    public class WebApiJson
    {
        public List<WebApiError> errors { get; set; }
    }

    public class WebApiError
    {
        public string description { get; set; }
    }

    /// <summary>
    /// A JSON message on the websocket that sets up the UDP connection: protocol 0x89 carries a
    /// side's "ip:port" in information, 0x8B starts the connect and 0x8A ends it.
    /// </summary>
    public class WebSockDataString
    {
        public int protocol { get; set; }
        public int con { get; set; }
        public string information { get; set; }
    }
}
