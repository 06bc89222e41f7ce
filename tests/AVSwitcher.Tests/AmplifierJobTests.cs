/*
 * Runs AVSwitcher's public calls against a DirectorDevice on a local port and checks the lines
 * that Host records from the callbacks. Each Host has already connected and finished its first
 * status poll, so every call starts from a known device state. WaitFor then polls the recorded
 * lines until the expected one appears or the time runs out. The calls show which join carries
 * what: D 1 is power, A 6 volume, A 7 bass, A 8 treble, A 9 source, D 10 mute, D 5 loudness, and D
 * 11 to D 13 groups 1 to 3.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Crestron.SimplSharp;
using Janus.Crestron.WelneVan.DirectorSeries;
using WelneVan.DirectorStandIn;
using Xunit;

namespace AVSwitcherTests
{
    /// <summary>AVSwitcher's calls, each as the SIMPL+ host runs it against the amplifier stand-in.</summary>
    public class AmplifierJobTests
    {
        /// <summary>
        /// Model numbers passed as init's last argument, with the same values as in
        /// AmplifierRuleTests.
        /// </summary>
        private const int D4600 = 1, M4800 = 2, M6400 = 3;

        [Fact]
        public void ConnectsReportsADropAndReconnectsByItself()
        {
            using (Host host = new Host(M6400))
            {
                // Without an index, digital join 1 carries the connection state: 1 once connected,
                // 0 after the drop below.
                Assert.True(host.Saw("D 1 1"));
                // The port is kept so a new device can be started on it; the switcher is never
                // told, so the reconnect is its own doing.
                int port = host.Device.Port;
                host.Device.Stop();
                host.WaitFor("S 1 DISCONNECTED");
                host.WaitFor("D 1 0");

                // Cleared so that the CONNECTED wait below can't be met by the line from the first
                // connection.
                host.Clear();
                DirectorDevice back = new DirectorDevice(port);
                back.Start();
                try
                {
                    // Longer than the 6 s default, to leave room for the switcher to retry the
                    // connection.
                    host.WaitFor("S 1 CONNECTED", 10000);
                    host.WaitFor("D 1 1");
                }
                finally
                {
                    // Stopped in finally so that a failed wait doesn't leave the second device
                    // running.
                    back.Stop();
                }
            }
        }

        [Fact]
        public void InitAgainLeavesTheOldConnectionForTheNewOne()
        {
            using (Host host = new Host(M6400))
            {
                // A second device on its own port; init is then called again on the running
                // switcher to move to it.
                DirectorDevice other = new DirectorDevice(0);
                other.Start();
                try
                {
                    host.Clear();
                    host.Switcher.init("127.0.0.1", other.Port, 0, M6400);
                    host.WaitFor("S 1 DISCONNECTED");
                    // D 5 8 0 marks the end of the new connection's first poll, as it does in
                    // Host.Connect.
                    host.WaitFor("S 1 CONNECTED");
                    host.WaitFor("D 5 8 0");

                    // The old device going away is no longer news
                    host.Clear();
                    host.Device.Stop();
                    // Gives a late report from the abandoned connection time to arrive before the
                    // empty check.
                    Thread.Sleep(500);
                    Assert.Empty(host.Lines);
                }
                finally
                {
                    other.Stop();
                }
            }
        }

        [Fact]
        public void StatusPollReportsEveryZoneOnConnectAndThenOnItsTimer()
        {
            using (Host host = new Host(M6400))
            {
                // The first poll: start state of zone 1 and of Digital Out A (zone 9)
                foreach (string line in new string[] { "D 1 1 0", "A 9 1 1", "A 6 1 0", "A 7 1 10", "A 8 1 10", "D 10 1 0", "D 5 1 0", "A 6 9 0" })
                {
                    // A 7 1 10 and A 8 1 10 are a bass and treble of 0 on the device, shifted onto
                    // the 0 to 20 range.
                    Assert.True(host.Saw(line), line);
                }

                // These calls change the device directly and not through the switcher, so the
                // lines below have to come from the poll that MessageSendHeartbeat starts.
                host.Device.Answer("Z2on");
                host.Device.Answer("Z2setvol30");
                host.Device.Answer("Z2setbass-3");
                host.Device.Answer("Z2settreble4");
                host.Device.Answer("Z2sourceMX4");
                host.Device.Answer("Z2incGRP3");
                host.Device.Answer("Z2mute");
                host.Device.Answer("Z2loudness1");
                host.Switcher.MessageSendHeartbeat();
                // Worked: bass -3 is reported as 7 and treble 4 as 14 (value + 10), MX4 as source
                // 4, and GRP3 on join 13.
                foreach (string line in new string[] { "D 1 2 1", "A 6 2 30", "A 7 2 7", "A 8 2 14", "A 9 2 4", "D 13 2 1", "D 10 2 1", "D 5 2 1" })
                {
                    host.WaitFor(line);
                }

                // Poll every 300 ms instead of every pollMinutes: the timer polls again by itself
                object handler = typeof(AVSwitcher).GetField("_msgHandlerNew", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Switcher);
                handler.GetType().GetField("PollTime").SetValue(handler, 300);
                host.Switcher.setPower(3, 1, "Z");
                host.WaitFor("D 1 3 1");
                // The switcher never sent Z4on, so D 1 4 1 is expected from a poll that the timer
                // starts.
                host.Device.Answer("Z4on");
                host.WaitFor("D 1 4 1");
            }
        }

        [Fact]
        public void ZonePowerOnM4800DigitalZonesGoOutAsZ5AndZ6()
        {
            using (Host host = new Host(M4800))
            {
                // Zone 10 is a digital zone, which the M4800 device sees as Z6.
                host.Switcher.setPower(2, 1, "Z");
                host.WaitFor("D 1 2 1");
                host.Switcher.setPower(10, 1, "Z");
                host.WaitFor("D 1 10 1");
                // Index 8 of the status answer is Zone 6's line, which reads on after setPower(10,
                // ...).
                Assert.Contains("Zone 6, 6, on,", host.Device.Answer("SYSTEMstat?")[8]);
            }
        }

        [Fact]
        public void VolumeIsSetSteppedClampedAndSettlesOnTheDevicesValue()
        {
            using (Host host = new Host(M6400))
            {
                // Volume runs from 0 to 100; setVolume(101) is not sent, so the next step starts
                // from 40.
                host.Switcher.setVolume(3, 40, "Z");
                host.WaitFor("A 6 3 40");
                host.Switcher.setVolume(3, 101, "Z");
                host.Switcher.setVolumeStep(3, 1, "Z");
                // A step adds 2, so 40 becomes 42; had 101 been clamped to 100 and then stepped,
                // this would read 100.
                host.WaitFor("A 6 3 42");
                host.Switcher.setVolume(3, 99, "Z");
                host.Switcher.setVolumeStep(3, 1, "Z");
                // 99 plus a step of 2 would be 101, which is clamped to 100.
                host.WaitFor("A 6 3 100");
                host.Clear();
                host.Switcher.setVolume(3, 1, "Z");
                host.Switcher.setVolumeStep(3, 0, "Z");
                // 1 minus 2 is clamped to 0; the Clear above keeps zone 3's A 6 3 0 from the first
                // poll from meeting this wait.
                host.WaitFor("A 6 3 0");

                // A group step answered by the device while feedback is throttled: it settles on the device's value
                host.Switcher.setGroup(3, 2, 0);
                // Zone 3 joins group 2 (join 12), so the group step below reaches it.
                host.WaitFor("D 12 3 1");
                host.Device.Answer("Z3setvol50");
                host.Switcher.setVolumeStep(2, 1, "GRP");
                // The device's 50 plus a step of 2; the 8 s wait covers the throttled feedback.
                host.WaitFor("A 6 3 52", 8000);
                Assert.DoesNotContain("A 6 3 101", host.Lines);
            }
        }

        [Fact]
        public void BassAndTrebleMapZeroToTwentyOntoTheDevicesMinusTenToTen()
        {
            using (Host host = new Host(M6400))
            {
                // The switcher takes 0 to 20 and the device -10 to 10, so 15 goes out as 5.
                host.Switcher.setBass(2, 15, "Z");
                host.WaitFor("A 7 2 15");
                host.Switcher.setBassStep(2, 1, "Z");
                host.WaitFor("A 7 2 16");
                host.Switcher.setTreble(2, 3, "Z");
                host.WaitFor("A 8 2 3");
                host.Switcher.setTrebleStep(2, 0, "Z");
                // Treble 3 is -7 on the device; one step down gives 2, which is -8.
                host.WaitFor("A 8 2 2");
                // 21 is out of range and not sent, so bass stays at 16 (6 on the device).
                host.Switcher.setBass(2, 21, "Z");
                // Used as a marker: once its feedback is back, the commands before it have been
                // handled, so the status read below is settled.
                host.Switcher.setMute(1, 1, "Z");
                host.WaitFor("D 10 1 1");

                // Bass 6 and treble -8 in this line match 16 and 2 on the switcher's 0 to 20
                // scale.
                Assert.Equal("Zone 2, 2, off, MX1, 0, 6, -8, 0, 0, 30, 0", host.Device.Answer("SYSTEMstat?")[4]);
                Assert.DoesNotContain("A 7 2 21", host.Lines);
            }
        }

        [Fact]
        public void MuteAndMuteToggle()
        {
            using (Host host = new Host(M6400))
            {
                host.Switcher.setMute(4, 1, "Z");
                host.WaitFor("D 10 4 1");
                host.Clear();
                // The Clear above removes zone 4's D 10 4 0 from the first poll, so this wait can
                // only be met by the toggle.
                host.Switcher.setMuteToggle(4, "Z");
                host.WaitFor("D 10 4 0");
            }
        }

        [Fact]
        public void Loudness()
        {
            using (Host host = new Host(M6400))
            {
                host.Switcher.setLoudness(4, 1, "Z");
                host.WaitFor("D 5 4 1");
                // Zone 9 (Digital Out A) takes loudness as well.
                host.Switcher.setLoudness(9, 1, "Z");
                host.WaitFor("D 5 9 1");
            }
        }

        [Fact]
        public void SourceRoutingFollowsTheModelsInputs()
        {
            using (Host host = new Host(M6400))
            {
                host.Switcher.setSource(2, 5, "Z");
                host.WaitFor("A 9 2 5");
                host.Switcher.setSource(2, 10, "Z");
                host.WaitFor("A 9 2 10");
            }
            using (Host host = new Host(D4600))
            {
                // On D4600 the first poll already reports A 9 1 15 for zone 1, so it is cleared
                // before the wait.
                host.Clear();
                host.Switcher.setSource(1, 15, "Z");
                host.WaitFor("A 9 1 15");
                // On D4600, source 15 is sent as LX, which shows in zone 1's status line at index
                // 3.
                Assert.Contains(", LX,", host.Device.Answer("SYSTEMstat?")[3]);
            }
        }

        [Fact]
        public void ZoneGroupsJoinAndTheSameGroupAgainLeaves()
        {
            using (Host host = new Host(M6400))
            {
                host.Switcher.setGroup(2, 1, 0);
                host.WaitFor("D 11 2 1");
                host.Switcher.setGroup(2, 3, 0);
                host.WaitFor("D 13 2 1");
                // Joining group 3 takes the zone out of group 1, since a zone is in only one group
                // at a time.
                host.WaitFor("D 11 2 0");
                host.Clear();
                host.Switcher.setGroup(2, 3, 1);
                host.Switcher.setGroup(2, 3, 0);
                // Asking again for group 3, which zone 2 is already in, takes the zone out, so
                // join 13 falls to 0.
                host.WaitFor("D 13 2 0");
            }
        }

        [Fact]
        public void DisposeStopsTimersAndConnectionAndNoCallbackFollows()
        {
            // Not in a using block, because Dispose is called here by hand and the device is
            // stopped after it.
            Host host = new Host(M6400);
            host.Switcher.setVolume(3, 40, "Z");
            host.WaitFor("A 6 3 40");
            Thread.Sleep(300);              // The device's answer arms the 3 s throttled feedback timer
            host.Switcher.Dispose();
            host.Clear();

            // The device is stopped after the Clear, so any disconnect report from the switcher
            // would be caught.
            host.Device.Stop();
            // Longer than the 3 s feedback timer, so a late callback from it would show up.
            Thread.Sleep(4000);
            Assert.Empty(host.Lines);
        }
    }
}
