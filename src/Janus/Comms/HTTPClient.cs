/*
 * Adapts the Crestron HTTP library to the program's HTTP client abstractions. HTTPClient hands
 * each HTTPReq to a new HTTPCrestronRequest together with one shared CrestronClientHTTP, which
 * holds the connection settings. On each dispatch, that settings object builds a fresh Crestron
 * HttpClient, copies its settings into it, and sends the HttpClientRequest wrapped by a request
 * made through NewRequest. Responses come back wrapped in CrestronClientResponseHTTP. An
 * HttpException is rethrown as HTTPCrestronException, carrying the wrapped error response when the
 * library supplied one.
 */
using System;
using System.Collections.Generic;

using Crestron.SimplSharp;

using Crestron.SimplSharp.Net.Http;


using Janus.Debug;

namespace Janus.Comms {
    /// <summary>
    /// HTTPClient that has a direct timeout - all in a multi-thread Safe Environment.
    /// 
    /// Uses the Crestron HTTPClient modules in a thread safe way.
    /// </summary>
    public class HTTPClient : HTTPClientBase
    {
        /// <summary>
        /// One settings holder is shared by every request this client creates, so changing its
        /// properties affects later dispatches from all of them.
        /// </summary>
        ICrestronClient _client;

        public HTTPClient() : base()
        {
            _client = new CrestronClientHTTP();
        }

        protected override HTTPCommsRequest CreateRequest(HTTPReq request)
        {
            return new HTTPCrestronRequest(Debug, Username, Password, _client, request);
        }

        protected class CrestronClientHTTP : ICrestronClient
        {
            /// <summary>
            /// These settings can only be written from outside the class; Dispatch is the only
            /// reader, and it copies them into a fresh HttpClient each time.
            /// </summary>
            public string UserName { private get; set; }

            public string Password { private get; set; }

            public string UserAgent { private get; set; }

            public bool KeepAlive { private get; set; }

            public string Accept { private get; set; }

            public int Timeout { private get; set; }

            public bool TimeoutEnabled { private get; set; }

            public ICrestronClientRequest NewRequest()
            {
                return new CrestronClientRequestHTTP();
            }

            public ICrestronClientResponse Dispatch(ICrestronClientRequest request)
            {
                // A new HttpClient is made per call, so no Crestron client state carries over
                // between dispatches; the settings in this object are the only shared part.
                var crestronClient = new HttpClient();

                // Don't set user name if it isn't set. This saves an authorised request 
                // being sent if no credentials need to be sent with that request
                if (UserName != null)
                {
                    crestronClient.UserName = UserName;
                }

                // Don't set password if it isn't set. This saves an authorised request
                // being sent if no credentials need to be sent with that request
                if (Password != null)
                {
                    crestronClient.Password = Password;
                }

                crestronClient.UserAgent = UserAgent;                    
                crestronClient.KeepAlive = KeepAlive;
                crestronClient.Accept = Accept;
                crestronClient.Timeout = Timeout;
                crestronClient.TimeoutEnabled = TimeoutEnabled;

                CrestronClientResponseHTTP crestronResponse;
                try
                {
                    // The cast requires that the request was created by NewRequest; any other
                    // ICrestronClientRequest implementation throws InvalidCastException here.
                    return new CrestronClientResponseHTTP(crestronClient.Dispatch(((CrestronClientRequestHTTP)request).Request));
                }
                catch (HttpException e)
                {
                    // An HttpException with no response becomes an exception whose Response is
                    // null, so a catcher must check for null before reading a status code.
                    if (e.Response == null)
                    {
                        crestronResponse = null;
                    }
                    else
                    {
                        crestronResponse = new CrestronClientResponseHTTP(e.Response);
                    }
                    throw new HTTPCrestronException(crestronResponse, e);
                }
            }

            public void _debug(string str) { }
        }

        protected class CrestronClientRequestHTTP : ICrestronClientRequest
        {
            public readonly HttpClientRequest Request = new HttpClientRequest();

            public UrlParser Url
            {
                get { return Request.Url; }

                set { Request.Url = value; }
            }

            /// <summary>
            /// Maps the method by exact, case-sensitive comparison with the HTTPReq constants.
            /// Anything else, including null or "post" (which is not equal to "POST"), sends a GET.
            /// </summary>
            public string RequestType
            {
                set
                {
                    if (value == HTTPReq.POST)
                    {
                        Request.RequestType = global::Crestron.SimplSharp.Net.Http.RequestType.Post;
                    }
                    else if (value == HTTPReq.PUT)
                    {
                        Request.RequestType = global::Crestron.SimplSharp.Net.Http.RequestType.Put;
                    }
                    else if (value == HTTPReq.DELETE)
                    {
                        Request.RequestType = global::Crestron.SimplSharp.Net.Http.RequestType.Delete;
                    } 
                    else
                    {
                        Request.RequestType = global::Crestron.SimplSharp.Net.Http.RequestType.Get;
                    }
                }
            }

            public byte[] ContentBytes
            {
                set { Request.ContentBytes = value; }
            }

            public string ContentString
            {
                set { Request.ContentString = value; }
            }

            /// <summary>
            /// The content type is written into the request header rather than kept as a separate
            /// field.
            /// </summary>
            public string ContentType
            {
                set { Request.Header.ContentType = value; }
            }

            public void SetHeaderValue(string key, string value)
            {
                Request.Header.SetHeaderValue(key, value);
            }
        }

        protected class CrestronClientResponseHTTP : ICrestronClientResponse
        {
            HttpClientResponse _response;

            public CrestronClientResponseHTTP(HttpClientResponse response)
            {
                _response = response;
            }

            public int Code
            {
                get { return _response.Code; }
            }

            public string FirstHeader
            {
                get { return _response.Header.FirstHeader; }
            }

            public byte[] ContentBytes
            {
                get { return _response.ContentBytes; }
            }

            public string ContentString
            {
                get { return _response.ContentString; }
            }

            /// <summary>
            /// Copies the response headers into the caller's dictionary, overwriting keys already
            /// present; if a header name repeats, the last value wins.
            /// </summary>
            public void GetHeaders(Dictionary<string, string> outHeaders)
            {
                 foreach (HttpHeader header in _response.Header)
                {
                    outHeaders[header.Name] = header.Value;
                }
            }
        }
    }
}
