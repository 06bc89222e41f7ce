/*
 * Checks three Janus pieces over loopback. TCPSocketClient is tested moving to a new endpoint,
 * MessageHandler sending queued commands with character spacing and no echo check, and WebSocket
 * delivering a frame that arrives together with its upgrade response. The TCP tests use Peer,
 * which logs each command with its connection number. The WebSocket test runs its own raw listener
 * thread, which plays the server side of the handshake.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace AVSwitcherTests
{
    /// <summary>The Janus building blocks: the TCP client, MessageHandler's character spacing and the WebSocket.</summary>
    public class JanusPartsTests
    {
        [Fact]
        public void TcpClientGivenANewEndpointConnectsThere()
        {
            using (Peer first = new Peer(command => null))
            using (Peer second = new Peer(command => null))
            {
                TCPSocketClient socket = new TCPSocketClient();
                // The socket is already connected to first when ConnectTo names second. The check
                // is that second sees exactly one connection while the socket reports itself
                // connected.
                socket.ConnectTo("127.0.0.1", first.Port, 1000);
                Assert.True(Host.Eventually(() => first.Connections == 1 && socket.IsConnected, 3000));
                socket.ConnectTo("127.0.0.1", second.Port, 1000);
                Assert.True(Host.Eventually(() => second.Connections == 1 && socket.IsConnected, 3000));
                socket.Dispose();
            }
        }

        [Fact]
        public void CharacterSpacingWithoutEchoSendsEveryCharacterAndUnhandledAnswersLetReadingGoOn()
        {
            using (Peer peer = new Peer(command => "ok\r\n"))
            using (MessageHandler handler = new MessageHandler())
            {
                TCPSocketClient socket = new TCPSocketClient();
                socket.Initialise("127.0.0.1", peer.Port, 1000);
                int answers = 0;
                // Counts raw receive events. Peer answers each command with its echo plus
                // "ok\r\n", and the test waits for two such events for its two commands.
                socket.DataRX += delegate { Interlocked.Increment(ref answers); };
                bool operational = false;
                handler.onConnectStateChanged += (state, old) => operational = state == MessageHandlerBase.OPERATIONAL;
                handler.Initialize(socket, false, true);
                handler.OpenComms();
                // The handler must report OPERATIONAL before any message is added.
                Assert.True(Host.Eventually(() => operational, 3000));

                handler.AddMessage(new MessageItem("Z1on\r", "POWER1", 200, MessageHandlerBase.EXPECT_NO_RESPONSE));
                handler.AddMessage(new MessageItem("Z2on\r", "POWER2", 200, MessageHandlerBase.EXPECT_NO_RESPONSE));
                Assert.True(Host.Eventually(() => answers == 2, 3000), string.Join(" ", peer.Commands));
                // Both commands arrive whole, in order, on connection 1. Spacing out the
                // characters still delivers every one, and the unhandled answer to the first
                // command does not block the second.
                Assert.Equal(new List<string> { "1:Z1on", "1:Z2on" }, peer.Commands);
                handler.CloseComms();
            }
        }

        [Fact]
        public void WebSocketDeliversAFrameThatCameWithTheUpgradeResponse()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(delegate()
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        string request = "";
                        byte[] data = new byte[4096];
                        int count;
                        // Reads until the blank line that ends the HTTP request headers, or until
                        // the client closes the connection.
                        while (!request.Contains("\r\n\r\n") && (count = stream.Read(data, 0, data.Length)) > 0)
                        {
                            request += Encoding.ASCII.GetString(data, 0, count);
                        }
                        List<byte> answer = new List<byte>(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n\r\n"));
                        // A WebSocket frame sent in the same write as the 101 response. 0x81 is
                        // FIN plus the text opcode, 0x02 is an unmasked payload length of 2, and
                        // the payload is "hi".
                        answer.AddRange(new byte[] { 0x81, 0x02, (byte)'h', (byte)'i' });
                        stream.Write(answer.ToArray(), 0, answer.Count);
                        // Keeps the connection open for two seconds, so the client can read the
                        // frame before the server side closes.
                        Thread.Sleep(2000);
                    }
                }
                catch (System.Exception)
                {
                }
            }) { IsBackground = true }.Start();

            List<string> received = new List<string>();
            WebSocket socket = new WebSocket();
            socket.onReceivedFromNetwork += data => { lock (received) { received.Add(Encoding.ASCII.GetString(data)); } };
            socket.ConnectTo("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 1000, "/");
            // The frame came in the same write as the headers, so receiving "hi" shows that the
            // bytes after the header end were not dropped.
            Assert.True(Host.Eventually(() => received.Contains("hi"), 3000));
            listener.Stop();
        }
    }
}
