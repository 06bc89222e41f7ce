using System;
using System.Collections.Generic;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms {

    public delegate void ReceivedFromHTTPEventHandler(HTTPResp response);


    public delegate void ErrorFromHTTPEventHandler(HTTPReq request, int statusCode, string content);

    /// <summary>
    /// Response passed to ReceivedFromHTTPEventHandler, carrying the request that produced it.
    /// </summary>
    public interface HTTPResp
    {
        HTTPReq Request { get; }
        int StatusCode { get; }
        string StatusMessage { get; }
        Dictionary<string, string> Headers { get; }
        byte[] getBytes();
        string getBody();
    }

    /// <summary>
    /// Communications interface for HTTP network comms.
    /// </summary>
    public interface HttpCommsInterface
    {
        /// <summary>
        /// Connect to the NetProvider object
        /// </summary>
        void Connect();

        /// <summary>
        /// Disconnect from the NetProvicer Object
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Determine whether or not this object is connected.
        /// </summary>
        bool IsConnected { get; }

        void SendRequest(HTTPReq request, int timeout);

        /// <summary>
        /// Raised when the NetProvider object has a connection status change
        /// </summary>
        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        /// <summary>
        /// Raised when the NetProvider has received data from somewhere on the network
        /// </summary>
        event ReceivedFromHTTPEventHandler onReceivedFromServer;

        /// <summary>
        /// Raised when a HTTP error occurs
        /// </summary>
        event ErrorFromHTTPEventHandler onReceivedHttpError;
    }

    /// <summary>
    /// Only the constructor is marked obsolete, so only creating an instance raises the warning.
    /// The method constants remain usable.
    /// </summary>
    class HTTPMsg
    {
        public const string GET = "GET";
        public const string POST = "POST";
        public const string PUT = "PUT";
        public const string DELETE = "DELETE";

        [Obsolete("Please use HTTPReq and MessageHandlerHTTP instead")]
        public HTTPMsg()
        {
        }

        public string Url { get; set; }
        public string Method { get; set; }
        public Dictionary<string,string> Headers { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// Method is a free string. Only the values in these constants are mapped to a matching request
    /// type by CrestronClientRequestHTTP.
    /// </summary>
    public class HTTPReq
    {
        public const string GET = "GET";
        public const string POST = "POST";
        public const string PUT = "PUT";
        public const string DELETE = "DELETE";

        public HTTPReq() { }

        /// <summary>
        /// Leaves Headers null; Copy turns null headers into an empty dictionary.
        /// </summary>
        public HTTPReq(string method, string url) : this(method, url, null) { }
        public HTTPReq(string method, string url, Dictionary<string, string> headers)
        {
            Url = url;
            Method = method;
            Headers = headers;
        }

        public string Url { get; set; }
        public string Method { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public byte[] Bytes { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// The copy gets its own Headers dictionary, and a null Headers becomes an empty one, so a
        /// copy never has null headers. Bytes and the strings are shared with the original, so
        /// editing the byte array contents shows in both.
        /// </summary>
        public HTTPReq Copy()
        {
            HTTPReq res = (HTTPReq)MemberwiseClone();
            if (Headers == null)
            {
                res.Headers = new Dictionary<string, string>();
            }
            else
            {
                res.Headers = new Dictionary<string, string>(Headers);
            }
            return res;
        }
    }

    /// <summary>
    /// The message comes from the inner exception, so innerException must not be null. A null value
    /// throws a NullReferenceException before the base constructor runs.
    /// </summary>
    class HTTPCommsException : Exception
    {
        public HTTPCommsException(HTTPCommsResponse response, Exception innerException) : base(innerException.Message, innerException)
        {
            Response = response;
        }

        public HTTPCommsResponse Response {
            get;
            private set;
        }
    }

}
