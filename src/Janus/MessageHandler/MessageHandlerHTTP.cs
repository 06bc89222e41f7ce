/*
 * Sends queued messages as HTTP requests and sorts each reply by its status class into overridable
 * hooks. Initialize must run before any send, connect or disconnect, because it stores the comms
 * object and subscribes this handler to that object's status, response and error events.
 * SendToNetwork may start the base queue timer before it hands the request to comms. Whether a
 * reply arrives or comms reports an error, the handler calls NetworkResponseReceived, runs a hook
 * with the current message, and then sends the next queued message unless DelayNextMessage returns
 * true.
 */
using Janus.Comms;
using Janus.Debug;
using System;

namespace Janus.MessageHandler
{
    public class MessageHandlerHTTP : MessageHandlerBase
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(MessageHandlerHTTP).FullName);

        private HttpCommsInterface _comms = null;

        public MessageHandlerHTTP()
        {
        }

        /// <summary>
        /// The base Initialize runs first. Then the three comms events are routed to this handler.
        /// </summary>
        public virtual void Initialize(HttpCommsInterface comms)
        {
            DBG.d("Initialized message handler");
            Initialize();
            _comms = comms;
            // Calling this again adds each handler a second time, so each event would then run it
            // twice.
            _comms.onConnectionStatusChanged += new ConnectionStatusChangedEventHandler(OnConnectionStatusChanged);
            _comms.onReceivedFromServer += new ReceivedFromHTTPEventHandler(OnReceivedFromServer);
            _comms.onReceivedHttpError += new ErrorFromHTTPEventHandler(OnReceivedHttpError);
        }

        protected virtual void OnHttpRedirect(MessageItem lastSent, HTTPResp response)
        {
            DBG.d("OnHttpRedirect: " + response.StatusCode);
        }

        protected virtual void OnHttpClientError(MessageItem lastSent, HTTPResp response)
        {
            DBG.e("OnHttpClientError: " + response.StatusCode);
        }

        protected virtual void OnHttpOk(MessageItem lastSent, HTTPResp response)
        {
            DBG.d("OnHttpOk");
        }

        protected virtual void OnHttpServerError(MessageItem lastSent, HTTPResp response)
        {
            DBG.e("OnHttpServerError: " + response.StatusCode);
        }

        protected virtual void OnGeneralError(MessageItem lastSent, HTTPReq request, int statusCode, string content)
        {
            DBG.e("OnGeneralError for " + request.Url + ": " + statusCode + ", " + content);
        }

        /// <summary>
        /// The cast requires every queued message to carry an HTTPReq. The same Timeout value goes
        /// to both the queue timer and the request.
        /// </summary>
        protected override void SendToNetwork(MessageItem msg)
        {
            if (!msg.InhibitTimer)
            {
                StartQueueTimer(msg.Timeout, msg.Retries);
            }
            _comms.SendRequest((HTTPReq)msg.Message, msg.Timeout);
        }

        protected override void _connect()
        {
            _comms.Connect();
        }

        protected override void _disconnect()
        {
            _comms.Disconnect();
        }

        protected void OnReceivedFromServer(HTTPResp response)
        {
            // Taken before NetworkResponseReceived is called, and passed to whichever hook handles
            // this status.
            MessageItem lastSent = _currentMessage;
            int statusCode = response.StatusCode;
            NetworkResponseReceived();
            // Whole-number division sorts the code into its hundreds class. For example, 404 / 100
            // = 4.04 floors to 4, a client error, and 204 goes to OnHttpOk. Codes in the 1xx range
            // also count as OK. Codes such as 0 or 600 fall to the default case.
            switch ((int)Math.Floor((double)statusCode / 100d))
            {
                case 1:
                case 2:
                    OnHttpOk(lastSent, response);
                    break;
                case 3:
                    OnHttpRedirect(lastSent, response);
                    break;
                case 4:
                    OnHttpClientError(lastSent, response);
                    break;
                case 5:
                    OnHttpServerError(lastSent, response);
                    break;
                default:
                    DBG.d("Unexpected HTTP response code: " + statusCode);
                    OnGeneralError(lastSent, response.Request, statusCode, response.StatusMessage);
                    break;
            }
            // Runs after every status class, error classes included.
            if (!DelayNextMessage())
            {
                SendNextMessage();
            }
        }

        /// <summary>
        /// Reported errors take the same path as responses, but all of them go to OnGeneralError
        /// with the request and content that comms supplies.
        /// </summary>
        protected void OnReceivedHttpError(HTTPReq request, int statusCode, string content)
        {
            NetworkResponseReceived();
            OnGeneralError(_currentMessage, request, statusCode, content);
            if (!DelayNextMessage())
            {
                SendNextMessage();
            }
        }
    }
}
