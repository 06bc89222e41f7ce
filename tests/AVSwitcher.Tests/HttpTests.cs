/*
 * Exercises the project's HTTP pieces against real loopback servers: HTTPClient's GET, the
 * MessageHandlerHTTP queue's dispatch by status class, HTTPServer driven by a handler object, and
 * the client's header, credential and charset handling. Ports come from FreePort. PathServer and
 * RawServer are the two fakes. The first is built on the project's HTTPServer. The second is built
 * on HttpListener, so the test can see request headers and control the raw reply bytes. Every
 * server is stopped in a finally block or a using, and some tests then check that requests fail
 * once it is gone.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.SimplSharp.Net.Http;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace AVSwitcherTests
{
    /// <summary>The HTTP client, HTTP message queue and HTTP server, then the branches they rest on.</summary>
    public class HttpTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port. Reading it back from
        /// LocalEndpoint and then stopping the listener hands that number to a test, which binds it
        /// again itself.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A project HTTPServer answering each path with its status code by name, and the path as body.</summary>
        private static HTTPServer PathServer(int port)
        {
            HTTPServer server = new HTTPServer();
            server.Initialise(port, delegate(object sender, OnHttpRequestArgs e)
            {
                string path = e.Request.Path;
                // One server gives an answer from each status class the queue tells apart: /moved
                // gives 302, /missing 404, /broken 500, and any other path 200.
                e.Response.Code = path == "/moved" ? 302 : path == "/missing" ? 404 : path == "/broken" ? 500 : 200;
                // The body echoes the path, so a GET of /status answers "at /status", and each
                // assertion can tell which request an answer belongs to.
                e.Response.ContentString = "at " + path;
            });
            return server;
        }

        [Fact]
        public void HttpClientGetsTheBodyOfARealServersAnswer()
        {
            int port = FreePort();
            HTTPServer server = PathServer(port);
            try
            {
                Assert.Equal("at /status", new HTTPClient().GetRequest("http://127.0.0.1:" + port + "/status", null));
            }
            finally
            {
                server.StopListener();
            }
            // After StopListener nothing listens on the port, so the same GET is expected to throw
            // HTTPCommsException rather than return a body.
            Assert.Throws<HTTPCommsException>(() => new HTTPClient().GetRequest("http://127.0.0.1:" + port + "/status", null));
        }

        /// <summary>
        /// Overrides each status-class callback to record a one-line text, so the test can check
        /// both which callback ran for each request and the order in which they ran.
        /// </summary>
        private class RecordingQueue : MessageHandlerHTTP
        {
            public readonly List<string> Calls = new List<string>();

            private void Add(string call)
            {
                // Additions are serialized on the list itself, because the test thread reads Calls
                // while polling and while the queue is still adding to it.
                lock (Calls)
                {
                    Calls.Add(call);
                }
            }

            protected override void OnHttpOk(MessageItem lastSent, HTTPResp response)
            {
                Add("ok " + response.getBody());
            }

            protected override void OnHttpRedirect(MessageItem lastSent, HTTPResp response)
            {
                Add("redirect " + response.StatusCode + " " + response.getBody());
            }

            protected override void OnHttpClientError(MessageItem lastSent, HTTPResp response)
            {
                Add("client error " + response.StatusCode + " " + response.getBody());
            }

            protected override void OnHttpServerError(MessageItem lastSent, HTTPResp response)
            {
                Add("server error " + response.StatusCode + " " + response.getBody());
            }

            protected override void OnGeneralError(MessageItem lastSent, HTTPReq request, int statusCode, string content)
            {
                // This callback takes no HTTPResp. It records the status code passed in, and
                // whether the request handed over is the same object that was queued as the item's
                // Message.
                Add("general error " + statusCode + " " + (request == lastSent.Message));
            }
        }

        [Fact]
        public void HttpQueueSendsInOrderAndDispatchesEachAnswerByItsStatusClass()
        {
            int port = FreePort();
            string url = "http://127.0.0.1:" + port;
            HTTPServer server = PathServer(port);
            RecordingQueue queue = new RecordingQueue();
            try
            {
                // Initialize and OpenComms come before any AddMessage. The queue then sends the
                // items in the order they were added.
                queue.Initialize(new HTTPClient());
                queue.OpenComms();
                // The fourth URL uses a fresh FreePort port where nothing listens. That request
                // cannot connect, so it should reach OnGeneralError with code 0, between the 404
                // and 500 answers.
                foreach (string to in new string[] { url + "/one", url + "/moved", url + "/missing", "http://127.0.0.1:" + FreePort() + "/", url + "/broken", url + "/two" })
                {
                    queue.AddMessage(new MessageItem(new HTTPReq(HTTPReq.GET, to)));
                }
                // If the wait times out, the failure message lists the calls recorded so far,
                // joined by " | ".
                Assert.True(Host.Eventually(() => queue.Calls.Count == 6, 10000), string.Join(" | ", queue.Calls));
                // The exact order shows that the failed connection does not stall the queue: the
                // /broken and /two requests after it still go out and are dispatched.
                Assert.Equal(new List<string> { "ok at /one", "redirect 302 at /moved", "client error 404 at /missing", "general error 0 True", "server error 500 at /broken", "ok at /two" }, queue.Calls);
            }
            finally
            {
                // The queue is closed before the server is stopped, whether or not the asserts
                // passed.
                queue.CloseComms();
                server.StopListener();
            }
        }

        /// <summary>
        /// Handler-object form of HTTPServer.Initialise. It answers 201 with both the path and the
        /// request body, so the test sees that each of them reached the handler.
        /// </summary>
        private class ZoneHandler : IServerRequestHandler
        {
            public void HandleResponse(OnHttpRequestArgs e)
            {
                e.Response.Code = 201;
                e.Response.ContentString = "handled " + e.Request.Path + " " + e.Request.ContentString;
            }
        }

        [Fact]
        public void HttpServerAnswersThroughItsHandlerUntilStopped()
        {
            int port = FreePort();
            string url = "http://127.0.0.1:" + port + "/zone";
            HTTPServer server = new HTTPServer();
            server.Initialise(port, new ZoneHandler());
            using (System.Net.Http.HttpClient http = new System.Net.Http.HttpClient())
            {
                // POSTs the body volume=40 to /zone. The expected answer is "handled /zone
                // volume=40" with status 201.
                System.Net.Http.HttpResponseMessage answer = http.PostAsync(url, new System.Net.Http.StringContent("volume=40")).Result;
                Assert.Equal(201, (int)answer.StatusCode);
                Assert.Equal("handled /zone volume=40", answer.Content.ReadAsStringAsync().Result);

                server.StopListener();
                // Once StopListener has returned, a new request to the same URL is expected to
                // fail with whatever exception HttpClient raises.
                Assert.ThrowsAny<Exception>(() => http.GetAsync(url).Result);
            }
        }

        /// <summary>A server of the test's own that records the request's headers and answers fixed bytes.</summary>
        private class RawServer : IDisposable
        {
            /// <summary>
            /// Each RawServer takes its own free port. HttpListener prefixes must end in '/', and
            /// this URL does.
            /// </summary>
            public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
            /// <summary>
            /// Holds the headers of the most recent request and is overwritten by each one.
            /// ContentType and Body are read at every request, so a test can change them between
            /// calls.
            /// </summary>
            public NameValueCollection Headers;
            public string ContentType;
            public byte[] Body = new byte[0];
            private readonly HttpListener _listener = new HttpListener();

            public RawServer()
            {
                _listener.Prefixes.Add(Url);
                _listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                // The loop ends when Dispose closes the listener and GetContext throws. The catch
                // swallows that, so the background thread simply exits.
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        Headers = context.Request.Headers;
                        // When ContentType is null, this code sets no Content-Type on the answer.
                        if (ContentType != null)
                        {
                            context.Response.ContentType = ContentType;
                        }
                        context.Response.OutputStream.Write(Body, 0, Body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }

        [Fact]
        public void GivenHeadersAreSentAndCredentialsOnlyWithoutAnAuthorizationHeader()
        {
            using (RawServer server = new RawServer())
            {
                HTTPClient client = new HTTPClient();
                // Given headers, including the standard Accept, should reach the server unchanged.
                // With no credentials set, no Authorization header should be added.
                client.GetRequest(server.Url, new Dictionary<string, string> { { "X-Zone", "3" }, { "Accept", "text/plain" } });
                Assert.Equal("3", server.Headers["X-Zone"]);
                Assert.Equal("text/plain", server.Headers["Accept"]);
                Assert.Null(server.Headers["Authorization"]);

                client.Username = "user";
                client.Password = "pw";
                client.GetRequest(server.Url, null);
                // Username and password become Basic authentication: the base64 of the UTF-8 bytes
                // of "user:pw", which is "Basic dXNlcjpwdw==".
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pw")), server.Headers["Authorization"]);

                // Credentials are still set here, yet the caller's own Authorization header is the
                // one the server sees, not the Basic one.
                client.GetRequest(server.Url, new Dictionary<string, string> { { "Authorization", "Bearer token" } });
                Assert.Equal("Bearer token", server.Headers["Authorization"]);
            }
        }

        [Fact]
        public void BodyIsDecodedByTheAnswersCharset()
        {
            using (RawServer server = new RawServer())
            {
                HTTPClient client = new HTTPClient();
                server.Body = Encoding.UTF8.GetBytes("café");
                // The label utf8, written without a hyphen, should still be recognized, so the two
                // UTF-8 bytes of é decode to one character.
                server.ContentType = "text/plain; charset=utf8";
                Assert.Equal("café", client.GetRequest(server.Url, null));

                server.ContentType = "text/plain";
                // Without a charset, the same bytes C3 A9 come back as two characters, one per
                // byte, as ISO-8859-1 maps them: Ã and ©.
                Assert.Equal("cafÃ©", client.GetRequest(server.Url, null));

                // In Latin-1, é is the single byte E9. It decodes correctly only because the
                // answer names iso-8859-1 as its charset.
                server.Body = Encoding.Latin1.GetBytes("café");
                server.ContentType = "text/plain; charset=iso-8859-1";
                Assert.Equal("café", client.GetRequest(server.Url, null));
            }
        }
    }
}
