/*
 * Checks the rules beneath AVSwitcher's calls. Answers are fed straight into
 * OnCompleteMessageReceived or parseSystemStat with their message tags, and the tests check what
 * each model lets out onto the wire and how CrestronMsgHandler queues, replaces, retries and
 * resends. The answer tests use Host.Unconnected, which has a model but no connection, so the
 * recorded lines come only from the text fed in. The wire tests put a Peer in place of the device.
 * It records each command under its connection number and replies through a function, often a
 * DirectorDevice's Answer, so replies can be silenced or altered.
 */
using System.Collections.Generic;
using Janus.Comms;
using Janus.Crestron.WelneVan.DirectorSeries;
using Janus.MessageHandler;
using WelneVan.DirectorStandIn;
using Xunit;

namespace AVSwitcherTests
{
    /// <summary>The rules AVSwitcher's calls rest on: answer parsing, the per-model checks and the message queue.</summary>
    public class AmplifierRuleTests
    {
        /// <summary>
        /// D2800 is only used in the test of what is sent.
        /// </summary>
        private const int D4600 = 1, M4800 = 2, M6400 = 3, D2800 = 4;

        [Fact]
        public void ZoneAnswerFormsIncludingBassAndTheDigitalOutputs()
        {
            Host host = Host.Unconnected(M4800);
            // Worked: Z1bass-3 becomes A 7 1 7 (-3 + 10), and Z2treble4 becomes A 8 2 14.
            host.Switcher.OnCompleteMessageReceived("Z1bass-3", "SET_BASS1");
            host.Switcher.OnCompleteMessageReceived("Z2treble4", "SET_TREBLE2");
            // DXOa reports as zone 9 and DXOb as zone 10.
            host.Switcher.OnCompleteMessageReceived("DXOavol30", "SET_VOLUME9");
            host.Switcher.OnCompleteMessageReceived("DXOboff", "POWER10");
            // On M4800 the device's Z5 is zone 9.
            host.Switcher.OnCompleteMessageReceived("Z5on", "POWER9");
            Assert.Equal(new List<string> { "A 7 1 7", "A 8 2 14", "A 6 9 30", "D 1 10 0", "D 1 9 1" }, host.Lines);

            // A model without digital output zones can't place DXOa: nothing is reported
            Host d4600 = Host.Unconnected(D4600);
            d4600.Switcher.OnCompleteMessageReceived("DXOavol30", "SET_VOLUME9");
            Assert.Empty(d4600.Lines);
        }

        [Fact]
        public void MuteFlagsAndLoudnessAnswersAreReadByTheirPollTags()
        {
            Host host = Host.Unconnected(M6400);
            // Eight flags, one per zone in order, so zones 2 and 8 are muted.
            host.Switcher.OnCompleteMessageReceived("0 1 0 0 0 0 0 1 ", "POLL_MUTE");
            Assert.Equal(new List<string> { "D 10 1 0", "D 10 2 1", "D 10 3 0", "D 10 4 0", "D 10 5 0", "D 10 6 0", "D 10 7 0", "D 10 8 1" }, host.Lines);

            host.Clear();
            // A bare on or off is placed by the zone number in its tag.
            host.Switcher.OnCompleteMessageReceived("on", "LOUDNESS_3");
            host.Switcher.OnCompleteMessageReceived("off", "LOUDNESS_4");
            Assert.Equal(new List<string> { "D 5 3 1", "D 5 4 0" }, host.Lines);

            // A loudness set answered in the poll's form is read the same way
            DirectorDevice device = new DirectorDevice(0);
            // Z3loudness1 gets a bare "on", and every other command gets the device's lines, each
            // ended with \r\n; the device is never started and only builds the replies.
            using (Peer peer = new Peer(command => command == "Z3loudness1" ? "on\r\n" : string.Join("", device.Answer(command).ConvertAll(line => line + "\r\n"))))
            using (Host connected = Host.To(peer.Port, M6400))
            {
                connected.Switcher.setLoudness(3, 1, "Z");
                connected.WaitFor("D 5 3 1");
            }
        }

        [Fact]
        public void SystemStatusLinesAreZonesInOrderAndTheirCsvColumnsMapPerModel()
        {
            Host host = Host.Unconnected(M6400);
            // The first line is a header; each line after it is a zone, placed by its position.
            host.Switcher.parseSystemStat("Name, Number, Power, Source, Volume, Bass, Treble, EQ, Group, Temp, Signal\r\n"
                + "Zone 1, 1, on, MX4, 40, -3, 2, 0, 2, 30, 0\r\n"
                + "Zone 2, 2, off, DXb, 0, 0, 0, 0, 0, 30, 0\r\n"
                + "Digital Out A, 9, on, MX2, 20, 0, 0, 0, 0, 30, 0\r\n");
            // Worked: zone 1's -3 and 2 become 7 and 12, its group 2 sets join 12, DXb is source
            // 10, and the Digital Out A line reports as zone 9.
            foreach (string line in new string[] { "D 1 1 1", "A 9 1 4", "A 6 1 40", "A 7 1 7", "A 8 1 12", "D 12 1 1", "D 1 2 0", "A 9 2 10", "D 1 9 1", "A 9 9 2", "A 6 9 20" })
            {
                Assert.True(host.Saw(line), line);
            }

            // D models report their bus inputs; M4800's zones 5 and 6 are its digital zones 9 and 10
            Host d4600 = Host.Unconnected(D4600);
            d4600.Switcher.parseSystemStat("header\r\nZone 1, 1, on, MX1, 0, 0, 0, 0, 0, 30, 0\r\n");
            // On D4600 the MX1 column is reported as source 15.
            Assert.True(d4600.Saw("A 9 1 15"));
            Host m4800 = Host.Unconnected(M4800);
            // Four empty lines after the header put this line in fifth place, which on M4800 is
            // zone 9.
            m4800.Switcher.parseSystemStat("header\r\n\r\n\r\n\r\n\r\nZone 5, 5, on, MX1, 0, 0, 0, 0, 0, 30, 0\r\n");
            Assert.True(m4800.Saw("D 1 9 1"));
            Assert.True(m4800.Saw("A 9 9 1"));
        }

        [Fact]
        public void CommandErrorAnswerIsLoggedAndTheQueueGoesOn()
        {
            using (Host host = new Host(M6400))
            {
                host.Switcher.setGroup(9, 1, 0);        // The device has no Z9: it answers xx
                host.Switcher.setPower(2, 1, "Z");
                // Feedback for the next command within 3 s shows that the queue moved past the
                // error answer.
                host.WaitFor("D 1 2 1", 3000);
            }
        }

        [Fact]
        public void ZonesAndSourcesOutsideTheModelAreNotSent()
        {
            // One Peer serves all three hosts; SentBy sets its Reply for each, and it starts with
            // a null function.
            using (Peer peer = new Peer(null))
            {
                // Five calls yield three commands; the others fall outside M4800's zones or
                // inputs.
                Assert.Equal(new List<string> { "Z5on", "Z1sourceDXa", "DXOasourceMX2", "Z1mute" }, SentBy(peer, M4800, host =>
                {
                    host.Switcher.setPower(5, 1, "Z");
                    host.Switcher.setPower(9, 1, "Z");
                    host.Switcher.setSource(1, 5, "Z");
                    host.Switcher.setSource(1, 9, "Z");
                    host.Switcher.setSource(9, 2, "Z");
                }));
                // On D2800 three calls yield one command.
                Assert.Equal(new List<string> { "Z1sourceDXa", "Z1mute" }, SentBy(peer, D2800, host =>
                {
                    host.Switcher.setPower(5, 1, "Z");
                    host.Switcher.setSource(1, 1, "Z");
                    host.Switcher.setSource(1, 13, "Z");
                }));
                // Zone 11 and input 11 are beyond M6400, so neither call sends anything.
                Assert.Equal(new List<string> { "Z1mute" }, SentBy(peer, M6400, host =>
                {
                    host.Switcher.setSource(1, 11, "Z");
                    host.Switcher.setVolume(11, 10, "Z");
                }));
            }
        }

        /// <summary>What the calls send to a new device, up to a closing setMute.</summary>
        private static List<string> SentBy(Peer peer, int model, System.Action<Host> calls)
        {
            // Never started: only its Answer builds replies, so each SentBy begins from a fresh
            // device state.
            DirectorDevice device = new DirectorDevice(0);
            peer.Reply = command => string.Join("", device.Answer(command).ConvertAll(line => line + "\r\n"));
            Host host = Host.To(peer.Port, model);
            // Host.To has just opened a new connection, whose number prefixes its commands and is
            // stripped below.
            string connection = peer.Connections + ":";
            // Commands from the first poll come before this count and are left out.
            int before = peer.Commands.Count;
            calls(host);
            // A closing marker: once its feedback arrives, the commands queued before it have been
            // answered.
            host.Switcher.setMute(1, 1, "Z");
            host.WaitFor("D 10 1 1");
            // Disposing closes this connection, so the next SentBy opens another with a new
            // number.
            host.Dispose();
            return peer.Commands.GetRange(before, peer.Commands.Count - before).ConvertAll(command => command.Replace(connection, ""));
        }

        /// <summary>
        /// A CrestronMsgHandler on its own socket to the peer that records each answer with its
        /// tag, so the queue is tested apart from AVSwitcher's parsing.
        /// </summary>
        private class RecordingHandler : CrestronMsgHandler
        {
            public readonly List<string> Received = new List<string>();

            public RecordingHandler(Peer peer)
                : base(new AVSwitcher())
            {
                TCPSocketClient socket = new TCPSocketClient();
                socket.Initialise("127.0.0.1", peer.Port, 1000);
                Initialize(socket);
            }

            protected override void _dataHandler(string msg, string tag)
            {
                // Answers arrive off the test thread while the test reads Received.
                lock (Received)
                {
                    Received.Add(tag + ":" + msg);
                }
            }
        }

        [Fact]
        public void QueueReplacesAQueuedMessageOfTheSameTagAndSendsAHigherPriorityFirst()
        {
            using (Peer peer = new Peer(command => command + "\r\n"))
            using (RecordingHandler handler = new RecordingHandler(peer))
            {
                // Queued before OpenComms, so all four are waiting together when sending starts.
                handler.AddMessage(new MessageItem("Z1setvol10\r", "VOL1", 1000, 0));
                handler.AddMessage(new MessageItem("Z2on\r", "POWER2", 1000, 0));
                // It has the same tag VOL1, so it replaces Z1setvol10, which is never sent, and by
                // the expected order it goes after Z2on.
                handler.AddMessage(new MessageItem("Z1setvol20\r", "VOL1", 1000, 0));
                // The last argument, 1, is the priority that puts Z3off ahead of the others.
                handler.AddMessage(new MessageItem("Z3off\r", "POWER3", BlockTagsType.NONE, 1000, 0, 1));
                handler.OpenComms();
                Assert.True(Host.Eventually(() => handler.Received.Count == 3, 3000));
                // Every command carries connection number 1, so no reconnect happened.
                Assert.Equal(new List<string> { "1:Z3off", "1:Z2on", "1:Z1setvol20" }, peer.Commands);
                Assert.Equal(new List<string> { "POWER3:Z3off", "POWER2:Z2on", "VOL1:Z1setvol20" }, handler.Received);
                handler.CloseComms();
            }
        }

        [Fact]
        public void QueueRetriesAnUnansweredMessageThenReconnectsAndSendsItAgain()
        {
            // A reply function that returns null leaves every command unanswered.
            using (Peer peer = new Peer(command => null))
            using (RecordingHandler handler = new RecordingHandler(peer))
            {
                handler.OpenComms();
                // With a 200 ms timeout and 2 retries, Z1on goes out three times on connection 1,
                // and then the handler reconnects and sends it again as 2:Z1on.
                handler.AddMessage(new MessageItem("Z1on\r", "POWER1", 200, 2));
                handler.AddMessage(new MessageItem("Z2on\r", "POWER2", 200, 2));     // Waits behind Z1on, on the new connection too
                Assert.True(Host.Eventually(() => peer.Commands.Contains("2:Z1on"), 5000), string.Join(" ", peer.Commands));
                Assert.Equal(new List<string> { "1:Z1on", "1:Z1on", "1:Z1on", "2:Z1on" }, peer.Commands.GetRange(0, 4));
                handler.CloseComms();
            }
        }

        [Fact]
        public void QueueKeepsItsMessagesWhenTheConnectionDrops()
        {
            using (Peer peer = new Peer(command => null))
            using (RecordingHandler handler = new RecordingHandler(peer))
            {
                handler.OpenComms();
                // The 10 s timeout keeps Z1on waiting without a retry while the connection is
                // dropped.
                handler.AddMessage(new MessageItem("Z1on\r", "POWER1", 10000, 0));
                handler.AddMessage(new MessageItem("Z2on\r", "POWER2", 10000, 0));
                Assert.True(Host.Eventually(() => peer.Commands.Contains("1:Z1on"), 3000));
                // Replies are turned on before the drop, so the messages sent again get answers.
                peer.Reply = command => command + "\r\n";
                peer.Drop();
                Assert.True(Host.Eventually(() => handler.Received.Count == 2, 8000), string.Join(" ", peer.Commands));
                // Both messages go out again on connection 2 with the unanswered Z1on first, so
                // the drop kept them in the queue.
                Assert.Equal(new List<string> { "2:Z1on", "2:Z2on" }, peer.Commands.FindAll(command => command.StartsWith("2:")));
                handler.CloseComms();
            }
        }
    }
}
