/*
 * Tests the debug console reached through AVSwitcher.ConsoleCommand, and init's handling of a bad
 * address, by catching what the global Janus debugger prints. Run installs a CustomLogger that
 * collects lines and runs the calls on a new AVSwitcher. In finally it resets level, print and
 * logger and disposes the switcher, so no setting left in the global debugger reaches the next
 * test.
 */
using System.Collections.Generic;
using Janus.Crestron.WelneVan.DirectorSeries;
using Xunit;
using JanusDebug = Janus.Debug.Debug;

namespace AVSwitcherTests
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside the other collections,
    /// which share the global debug settings.
    /// </summary>
    [CollectionDefinition("Debug console", DisableParallelization = true)]
    public class DebugConsoleCollection
    {
    }

    /// <summary>The debug console, and init's bad address, whose answer is a debug message: the debug settings are global, so these run alone.</summary>
    [Collection("Debug console")]
    public class DebugConsoleTests
    {
        /// <summary>
        /// Filled by the logger callback and read by the test, always under a lock on the list.
        /// </summary>
        private readonly List<string> _printed = new List<string>();

        private List<string> Printed(string contains)
        {
            lock (_printed)
            {
                // FindAll returns a new list, so callers can use it outside the lock.
                return _printed.FindAll(line => line.Contains(contains));
            }
        }

        private void Run(System.Action<AVSwitcher> calls)
        {
            AVSwitcher switcher = new AVSwitcher();
            JanusDebug.DBG.CustomLogger = line => { lock (_printed) { _printed.Add(line); } };
            try
            {
                calls(switcher);
            }
            finally
            {
                switcher.ConsoleCommand("debug level 0");
                switcher.ConsoleCommand("debug print off");
                JanusDebug.DBG.CustomLogger = null;
                switcher.Dispose();
            }
        }

        [Fact]
        public void DebugCommandsActAndABadOnePrintsTheHelp()
        {
            Run(switcher =>
            {
                switcher.ConsoleCommand("debug print on");
                switcher.ConsoleCommand("debug level 4");
                switcher.ConsoleCommand("debug status");
                Assert.Single(Printed("Debug level: 4"));
                Assert.Single(Printed("Debug print: on"));
                Assert.NotEmpty(Printed("D Debugging has been enabled"));

                // 9 is outside 0 to 4, so the usage line is printed and no new level is set.
                switcher.ConsoleCommand("debug level 9");
                Assert.Single(Printed("debug level <0-4>"));
                // An unknown subcommand prints the whole help.
                switcher.ConsoleCommand("debug sideways");
                Assert.Single(Printed("Debug commands:"));
            });
        }

        [Fact]
        public void RollingTraceWrapsWithinItsBlocksAndPrintsOldestFirst()
        {
            Run(switcher =>
            {
                switcher.ConsoleCommand("debug rolling on");
                switcher.ConsoleCommand("debug subsystems *,rolling_trace_blocks=60");     // More blocks than the trace was made with
                try
                {
                    for (int i = 0; i < 50500; i++)
                    {
                        JanusDebug.DBG.e("trace " + i);
                    }
                    switcher.ConsoleCommand("debug rolling print");
                    List<string> trace = Printed(" E trace ");
                    // Worked: 50500 entries into a trace that holds 49500 overwrite the oldest
                    // 1000, so the first line printed is trace 1000 and the last is trace 50499;
                    // asking for 60 blocks did not enlarge it.
                    Assert.Equal(49500, trace.Count);
                    Assert.EndsWith("E trace 1000", trace[0]);
                    Assert.EndsWith("E trace 50499", trace[trace.Count - 1]);
                }
                finally
                {
                    // Undone in finally, so a failing assert doesn't leave rolling trace on for
                    // later tests.
                    switcher.ConsoleCommand("debug rolling off");
                    switcher.ConsoleCommand("debug subsystems *");
                }
            });
        }

        [Fact]
        public void BadAddressIsLoggedAndConnectsNowhere()
        {
            List<string> status = new List<string>();
            Run(switcher =>
            {
                // Any string output, such as a connection status, would be recorded here.
                switcher.StrOutCallbackFn = (join, value) => status.Add(value.ToString());
                switcher.ConsoleCommand("debug print on");
                switcher.init("abc", 4999, 0, 3);
                Assert.Single(Printed("Bad address passed as argument - abc"));
            });
            // Checked after Run has disposed the switcher, so status output from the teardown
            // counts too.
            Assert.Empty(status);
        }
    }
}
