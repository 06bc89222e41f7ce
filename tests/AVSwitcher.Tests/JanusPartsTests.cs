using System.Collections.Generic;
using System.Threading;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace AVSwitcherTests
{
    /// <summary>The Janus building blocks under the jobs: the TCP client, and MessageHandler's character spacing.</summary>
    public class JanusPartsTests
    {
        [Fact]
        public void TcpClientGivenANewEndpointConnectsThere()
        {
            using (Peer first = new Peer(command => null))
            using (Peer second = new Peer(command => null))
            {
                TCPSocketClient socket = new TCPSocketClient();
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
                socket.DataRX += delegate { Interlocked.Increment(ref answers); };
                bool operational = false;
                handler.onConnectStateChanged += (state, old) => operational = state == MessageHandlerBase.OPERATIONAL;
                handler.Initialize(socket, false, true);
                handler.OpenComms();
                Assert.True(Host.Eventually(() => operational, 3000));

                handler.AddMessage(new MessageItem("Z1on\r", "POWER1", 200, MessageHandlerBase.EXPECT_NO_RESPONSE));
                handler.AddMessage(new MessageItem("Z2on\r", "POWER2", 200, MessageHandlerBase.EXPECT_NO_RESPONSE));
                Assert.True(Host.Eventually(() => answers == 2, 3000), string.Join(" ", peer.Commands));
                Assert.Equal(new List<string> { "1:Z1on", "1:Z2on" }, peer.Commands);
                handler.CloseComms();
            }
        }
    }
}
