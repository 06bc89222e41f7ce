using System.Collections.Generic;
using System.Threading;

namespace Janus.Comms
{
    /// <summary>
    /// The base of the HTTP clients: a blocking GET for simple callers, and the HttpCommsInterface
    /// through which MessageHandlerHTTP sends its queue.
    /// </summary>
    public abstract class HTTPClientBase : HttpCommsInterface
    {
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(HTTPClientBase).FullName);

        private bool _connected;

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromHTTPEventHandler onReceivedFromServer;
        public event ErrorFromHTTPEventHandler onReceivedHttpError;

        public string Username { get; set; }
        public string Password { get; set; }

        public bool IsConnected
        {
            get { return _connected; }
        }

        protected abstract HTTPCommsRequest CreateRequest(HTTPReq request);

        protected void Debug(string str)
        {
            DBG.d(str);
        }

        /// <summary>GET the url and return the body of the answer; headers may be null.</summary>
        public string GetRequest(string url, Dictionary<string, string> headers)
        {
            HTTPReq request = new HTTPReq(HTTPReq.GET, url, headers).Copy();
            return CreateRequest(request).send(0).getBody();
        }

        public void Connect()
        {
            SetConnected(true);
        }

        public void Disconnect()
        {
            SetConnected(false);
        }

        private void SetConnected(bool connected)
        {
            _connected = connected;
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(connected);
            }
        }

        /// <summary>Send the request off the caller's thread; the answer or the error comes back through the events.</summary>
        public void SendRequest(HTTPReq request, int timeout)
        {
            HTTPCommsRequest commsRequest = CreateRequest(request.Copy());
            ThreadPool.QueueUserWorkItem(delegate
            {
                HTTPCommsResponse response;
                try
                {
                    response = commsRequest.send(timeout);
                }
                catch (HTTPCommsException e)
                {
                    DBG.e("HTTP request to " + request.Url + " failed: " + e.Message);
                    if (onReceivedHttpError != null)
                    {
                        onReceivedHttpError(request, e.Response == null ? 0 : e.Response.StatusCode, e.Message);
                    }
                    return;
                }
                if (onReceivedFromServer != null)
                {
                    onReceivedFromServer(response);
                }
            });
        }
    }
}
