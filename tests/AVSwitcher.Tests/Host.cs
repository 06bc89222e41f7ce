/*
 * Records every AVSwitcher output callback as a text line, so tests can assert on outputs as
 * strings. The public constructor starts a DirectorDevice and connects to it, To connects to any
 * port, and Unconnected only sets a model through init with an unusable address. All three go
 * through the private constructor, which wires up the six callbacks. Callbacks can come from other
 * threads, so every access to the line list is locked, and WaitFor and Eventually poll it every 20
 * ms until a line appears or time runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Janus.Crestron.WelneVan.DirectorSeries;
using WelneVan.DirectorStandIn;
using Xunit;

namespace AVSwitcherTests
{
    /// <summary>Plays the SIMPL+ host as the example does: AVSwitcher's callbacks become lines like "A 6 3 40".</summary>
    public class Host : IDisposable
    {
        /// <summary>
        /// Null for hosts made by To or Unconnected; Dispose checks for that.
        /// </summary>
        public readonly DirectorDevice Device;
        public readonly AVSwitcher Switcher = new AVSwitcher();
        private readonly List<string> _lines = new List<string>();

        /// <summary>An AVSwitcher connected to a new device stand-in, its first status poll done.</summary>
        public Host(int model)
            : this(new DirectorDevice(0))
        {
            // Started before Connect, which reads Device.Port, because the device was built with
            // port 0.
            Device.Start();
            Connect(Device.Port, model);
        }

        /// <summary>An AVSwitcher connected to the given port, its first status poll done.</summary>
        public static Host To(int port, int model)
        {
            Host host = new Host(null);
            host.Connect(port, model);
            return host;
        }

        /// <summary>An AVSwitcher given a model but no connection (a bad address), to feed answers to directly.</summary>
        public static Host Unconnected(int model)
        {
            Host host = new Host(null);
            // The address "abc" is refused, so nothing ever connects and init only records the
            // model; answers can then be fed to Switcher directly.
            host.Switcher.init("abc", 1, 0, model);
            return host;
        }

        private Host(DirectorDevice device)
        {
            Device = device;
            // Joins without an index give three parts, and joins with an index give four.
            Switcher.DigitalOutCallbackFn = (join, value) => Add("D " + join + " " + value);
            Switcher.AnalogOutCallbackFn = (join, value) => Add("A " + join + " " + value);
            Switcher.StrOutCallbackFn = (join, value) => Add("S " + join + " " + value);
            Switcher.DigitalOutArrayCallbackFn = (join, index, value) => Add("D " + join + " " + index + " " + value);
            Switcher.AnalogOutArrayCallbackFn = (join, index, value) => Add("A " + join + " " + index + " " + value);
            Switcher.StrOutArrayCallbackFn = (join, index, value) => Add("S " + join + " " + index + " " + value);
        }

        private void Connect(int port, int model)
        {
            Switcher.init("127.0.0.1", port, 0, model);
            // Waits for CONNECTED and then for the last line of the first poll, so a returned Host
            // has the device's full state reported.
            WaitFor("S 1 CONNECTED");
            WaitFor("D 5 8 0");     // The last answer of the first poll: zone 8's loudness
        }

        private void Add(string line)
        {
            lock (_lines)
            {
                _lines.Add(line);
            }
        }

        public bool Saw(string line)
        {
            lock (_lines)
            {
                return _lines.Contains(line);
            }
        }

        public List<string> Lines
        {
            // Returns a copy, so callers can enumerate it while callbacks keep adding lines.
            get { lock (_lines) { return new List<string>(_lines); } }
        }

        public void Clear()
        {
            lock (_lines)
            {
                _lines.Clear();
            }
        }

        public void WaitFor(string line)
        {
            WaitFor(line, 6000);
        }

        public void WaitFor(string line, int milliseconds)
        {
            // On failure the message lists every line recorded so far.
            Assert.True(Eventually(() => Saw(line), milliseconds), "no \"" + line + "\" in: " + string.Join(" | ", Lines));
        }

        public static bool Eventually(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A condition that already holds returns at once, and after a sleep past the limit the
            // condition is checked once more before giving up.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            // The switcher is disposed first, then the device if this host started one.
            Switcher.Dispose();
            if (Device != null)
            {
                Device.Stop();
            }
        }
    }
}
