// Stand-in for Crestron's SDK (Crestron.SimplSharp.Net.Http): the HTTP client and server
// types that the module calls, doing their work through System.Net.Http and HttpListener.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.Net.Http
{
    public enum RequestType
    {
        Get,
        Post,
        Put,
        Delete
    }

    public class UrlParser
    {
        private readonly string _url;

        /// <summary>
        /// The url is stored as given and is neither parsed nor checked, whereas Crestron's
        /// UrlParser splits a url into parts such as host, port and path.
        /// </summary>
        public UrlParser(string url)
        {
            _url = url;
        }

        public override string ToString()
        {
            return _url;
        }
    }

    public class HttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class HttpHeaders : IEnumerable
    {
        private readonly List<HttpHeader> _headers = new List<HttpHeader>();

        /// <summary>The status line of a response.</summary>
        public string FirstHeader { get; set; }
        public string ContentType { get; set; }

        public void SetHeaderValue(string name, string value)
        {
            _headers.RemoveAll(delegate(HttpHeader header) { return string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase); });
            _headers.Add(new HttpHeader(name, value));
        }

        public IEnumerator GetEnumerator()
        {
            return _headers.GetEnumerator();
        }
    }

    public class HttpClientRequest
    {
        public HttpClientRequest()
        {
            Header = new HttpHeaders();
        }

        public UrlParser Url { get; set; }
        public RequestType RequestType { get; set; }
        public HttpHeaders Header { get; private set; }
        public byte[] ContentBytes { get; set; }
        public string ContentString { get; set; }
    }

    public class HttpClientResponse
    {
        public HttpClientResponse()
        {
            Header = new HttpHeaders();
        }

        public int Code { get; set; }
        public HttpHeaders Header { get; private set; }
        public byte[] ContentBytes { get; set; }

        public string ContentString
        {
            get { return ContentBytes == null ? null : Encoding.UTF8.GetString(ContentBytes); }
        }
    }

    public class HttpException : Exception
    {
        public HttpException(string message, Exception innerException, HttpClientResponse response)
            : base(message, innerException)
        {
            Response = response;
        }

        public HttpClientResponse Response { get; private set; }
    }

    public class HttpClient
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string UserAgent { get; set; }
        public bool KeepAlive { get; set; }
        public string Accept { get; set; }
        /// <summary>Seconds, used when TimeoutEnabled.</summary>
        public int Timeout { get; set; }
        public bool TimeoutEnabled { get; set; }

        /// <summary>Sends the request and returns the response whatever its status; throws HttpException
        /// with no response when the server can't be reached.</summary>
        public HttpClientResponse Dispatch(HttpClientRequest request)
        {
            HttpClientHandler noRedirects = new HttpClientHandler();
            noRedirects.AllowAutoRedirect = false;
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient(noRedirects))
            {
                if (TimeoutEnabled && Timeout > 0)
                {
                    client.Timeout = TimeSpan.FromSeconds(Timeout);
                }
                try
                {
                    HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(request.RequestType.ToString().ToUpperInvariant()), request.Url.ToString());
                    if (request.ContentBytes != null)
                    {
                        message.Content = new ByteArrayContent(request.ContentBytes);
                    }
                    else if (request.ContentString != null)
                    {
                        message.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(request.ContentString));
                    }
                    if (message.Content != null && request.Header.ContentType != null)
                    {
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", request.Header.ContentType);
                    }
                    foreach (HttpHeader header in request.Header)
                    {
                        if (!message.Headers.TryAddWithoutValidation(header.Name, header.Value) && message.Content != null)
                        {
                            message.Content.Headers.TryAddWithoutValidation(header.Name, header.Value);
                        }
                    }
                    if (UserName != null)
                    {
                        string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password));
                        message.Headers.TryAddWithoutValidation("Authorization", "Basic " + credentials);
                    }
                    if (UserAgent != null && !message.Headers.Contains("User-Agent"))
                    {
                        message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                    }
                    if (Accept != null && !message.Headers.Contains("Accept"))
                    {
                        message.Headers.TryAddWithoutValidation("Accept", Accept);
                    }
                    message.Headers.ConnectionClose = !KeepAlive;

                    HttpResponseMessage answer = client.SendAsync(message).GetAwaiter().GetResult();
                    HttpClientResponse response = new HttpClientResponse();
                    response.Code = (int)answer.StatusCode;
                    response.Header.FirstHeader = "HTTP/" + answer.Version + " " + response.Code + " " + answer.ReasonPhrase;
                    foreach (KeyValuePair<string, IEnumerable<string>> header in answer.Headers)
                    {
                        response.Header.SetHeaderValue(header.Key, string.Join(", ", header.Value));
                    }
                    foreach (KeyValuePair<string, IEnumerable<string>> header in answer.Content.Headers)
                    {
                        response.Header.SetHeaderValue(header.Key, string.Join(", ", header.Value));
                    }
                    response.ContentBytes = answer.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    return response;
                }
                catch (Exception e)
                {
                    throw new HttpException(e.Message, e, null);
                }
            }
        }
    }

    public class HttpServerRequest
    {
        public string Path { get; set; }
        public string ContentString { get; set; }
    }

    public class HttpServerResponse
    {
        public int Code { get; set; }
        public string ContentString { get; set; }
    }

    public class OnHttpRequestArgs : EventArgs
    {
        public OnHttpRequestArgs(HttpServerRequest request, HttpServerResponse response)
        {
            Request = request;
            Response = response;
        }

        public HttpServerRequest Request { get; private set; }
        public HttpServerResponse Response { get; private set; }
    }

    public delegate void OnHttpRequestHandler(object sender, OnHttpRequestArgs e);

    /// <summary>HTTP server on HttpListener: each request goes to OnHttpRequest, whose answer goes back.</summary>
    public class HttpServer
    {
        private HttpListener _listener;

        public int Port { get; set; }

        public event OnHttpRequestHandler OnHttpRequest;

        public void Open()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://+:" + Port + "/");
            _listener.Start();
            Listen(_listener);
        }

        public void Close()
        {
            if (_listener != null)
            {
                _listener.Close();
                _listener = null;
            }
        }

        private void Listen(HttpListener listener)
        {
            listener.GetContextAsync().ContinueWith(delegate(Task<HttpListenerContext> accepted)
            {
                if (!accepted.IsCompletedSuccessfully)
                {
                    return;
                }
                Listen(listener);
                Answer(accepted.Result);
            });
        }

        private void Answer(HttpListenerContext context)
        {
            HttpServerRequest request = new HttpServerRequest();
            request.Path = context.Request.Url.AbsolutePath;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            {
                request.ContentString = reader.ReadToEnd();
            }
            HttpServerResponse response = new HttpServerResponse();
            response.Code = 200;
            try
            {
                OnHttpRequestHandler handler = OnHttpRequest;
                if (handler != null)
                {
                    handler(this, new OnHttpRequestArgs(request, response));
                }
            }
            catch (Exception)
            {
                response.Code = 500;
            }
            byte[] body = Encoding.UTF8.GetBytes(response.ContentString ?? "");
            context.Response.StatusCode = response.Code;
            // Every answer goes out as text/html in UTF-8, because this stub's HttpServerResponse
            // has no headers for the handler to set, unlike Crestron's, which lets the handler set
            // the content type.
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
