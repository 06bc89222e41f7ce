/*
 * Routes log messages through a per-subsystem level filter to the Crestron console, to optional
 * custom logger delegates and to an in-memory rolling trace. All settings and caches are static
 * and shared by every instance; an instance only adds a text prefix and a subsystem name that is
 * joined to the subsystem given on each call. A call flows from the level helpers to msg, which
 * asks _wanted whether the subsystem and level pass, only then runs a lazy Func<string> message,
 * and hands it to _log for formatting and truncation and then to _plog for output. Subsystem
 * levels come from a comma-separated pattern string parsed by _processSubSystemPatterns and are
 * cached per subsystem name on first use. ConsoleCommand exposes the same settings as console
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Janus.Utils;

namespace Janus.Debug
{
    /// <summary>
    /// Each instance holds only _prefix and _subsystem, while levels, output switches and the
    /// rolling trace are static, so changing them through any instance or static method affects all
    /// loggers.
    /// </summary>
    public class Debug
    {
        /// <summary>
        /// Levels are ordered by verbosity: a message passes when its level is less than or equal
        /// to the level in force for its subsystem, so LEVEL_ERROR (0) shows only errors and
        /// LEVEL_VERBOSE (4) shows everything.
        /// </summary>
        public const uint LEVEL_ERROR   = 0;
        public const uint LEVEL_WARNING = 1;
        public const uint LEVEL_INFO    = 2;
        public const uint LEVEL_DEBUG   = 3;
        public const uint LEVEL_VERBOSE = 4;
        /// <summary>
        /// Highest level msg will format; larger levels are clamped to this after filtering, and
        /// ConsoleCommand rejects levels above it.
        /// </summary>
        public const uint LEVEL_MAX     = 4;

        /// <summary>
        /// Indexed by level to give the tag placed before each message, so it must keep one entry
        /// per level up to LEVEL_MAX.
        /// </summary>
        private readonly string[] LEVEL_STR = { "E ", "W ", "I ", "D ", "V " };

        /// <summary>
        /// Shared instance with an empty prefix and subsystem; ConsoleCommand logs through it.
        /// </summary>
        public static readonly Debug           DBG              = new Debug();
        private const          uint            DEFAULT_MAX_DEBUG_LENGTH = 10000;
        /// <summary>
        /// Character limit for formatted messages and hex dumps; reset to the default and
        /// optionally replaced by max_debug each time the subsystem patterns are parsed. Zero
        /// disables truncation.
        /// </summary>
        private static         uint            _MAX_DEBUG_LENGTH        = DEFAULT_MAX_DEBUG_LENGTH;
        private static         bool            _debugPrint;
        /// <summary>
        /// Cached result of printing or the rolling trace being on; _wanted and binary return early
        /// when it is false, so it must be recomputed whenever either of them changes.
        /// </summary>
        private static         bool            _anyDebugWanted;
        /// <summary>
        /// Pattern string last given to setSubsystems, kept for status output and for lazy parsing
        /// when no patterns have been built yet.
        /// </summary>
        private static         string          _debugSubSystems         = "*";
        private static         bool            _showCat;
        /// <summary>
        /// Global level used for subsystems whose matched pattern gave no explicit level.
        /// </summary>
        private static         uint            _debugLevel              = LEVEL_ERROR;

        /// <summary>
        /// One compiled subsystem pattern with the level it assigns: -2 turns the subsystem off, -1
        /// defers to the global level, and zero or more sets an explicit level.
        /// </summary>
        private struct SubsysMatch
        {
            public Regex match;
            public int   value;

            public SubsysMatch(string m, int v)
            {
                match = new Regex(m);
                value = v;
            }
        }

        /// <summary>
        /// Patterns in the order they were written; later matches override earlier ones in
        /// _initSubsystem.
        /// </summary>
        private static List<SubsysMatch>     _subsystemPatterns = new List<SubsysMatch>();
        /// <summary>
        /// Cache of the resolved level per full subsystem name, filled lazily by _wanted and
        /// rebuilt whenever the patterns are reparsed.
        /// </summary>
        private static Dictionary<string, int> _subsystems         = new Dictionary<string, int>();

        private const           uint    DEFAULT_ROLLING_TRACE_BLOCKS = 50;
        /// <summary>
        /// Block count used only when setRollingTrace(true) allocates the trace, so a changed
        /// rolling_trace_blocks takes effect at the next enable.
        /// </summary>
        private static          uint    _rollingTraceBlocks          = DEFAULT_ROLLING_TRACE_BLOCKS;
        /// <summary>
        /// With the defaults the trace retains between 49,000 and 49,999 lines: 49 full blocks plus
        /// the partly filled current one.
        /// </summary>
        private const           uint    ROLLING_TRACE_BLOCK_SIZE     = 1000;
        /// <summary>
        /// Ring of message blocks; null when the rolling trace is off. Slots not yet reached since
        /// enabling stay null.
        /// </summary>
        private static          List<string>[] _rollingTrace                = null;
        /// <summary>
        /// Index of the block currently being filled; uint.MaxValue marks the trace as off.
        /// </summary>
        private static          uint           _rtIndex                     = uint.MaxValue;

        /// <summary>
        /// Called with the logging instance on each filter check; the first delegate in the
        /// invocation list that returns a non-null action becomes the extra output used by
        /// ConsoleOut.
        /// </summary>
        public delegate Action<string> CustomLoggerCheck(Debug forDebug);
        private static Action<string> _CustomLogger;
        /// <summary>
        /// Instance property backed by a static field, so setting it on any instance sets the extra
        /// output for every logger.
        /// </summary>
        public Action<string> CustomLogger {
            get { return _CustomLogger; }
            set { _CustomLogger = value; }
        }
        /// <summary>
        /// Logger chosen by the most recent OnCheckCustomLogger pass in _wanted; ConsoleOut writes
        /// to it alongside CustomLogger.
        /// </summary>
        private static Action<string> _localCustomLogger;
        private static CustomLoggerCheck _onCheckCustomLogger;
        /// <summary>
        /// Also static-backed; once set, every msg call runs the check and may switch printing on
        /// or off as a side effect.
        /// </summary>
        public CustomLoggerCheck OnCheckCustomLogger {
            get { return _onCheckCustomLogger; }
            set { _onCheckCustomLogger = value; }
        }
        public bool Enabled { get { return _debugPrint; } }
        public uint Level { get { return _debugLevel; } }
        public string SubSystems { get { return _debugSubSystems; } }

        /// <summary>
        /// Text put before every formatted message of this instance, such as an object ID.
        /// </summary>
        private string _prefix;
        /// <summary>
        /// Name joined in front of the per-call subsystem; empty means the call's subsystem is used
        /// alone.
        /// </summary>
        private string _subsystem;



        public Debug()
        {
            _prefix = "";
            _subsystem = "";
        }

        public Debug(string subsystem)
        {
            _prefix = "";
            _subsystem = subsystem;
        }

        public Debug(object traceObject)
            : this(traceObject, false)
        {
        }

        /// <summary>
        /// Uses the runtime type's full name as the subsystem. With showObjectId, lines gain a
        /// prefix like 'Foo#0012ABCD: ' from ObjectID, which tells apart several instances of one
        /// type.
        /// </summary>
        public Debug(object traceObject, bool showObjectId)
        {
            if(showObjectId) {
                _prefix = ObjectID(traceObject) + ": ";
            } else {
                _prefix = "";
            }
            _subsystem = traceObject.GetType().FullName;
        }

        /// <summary>
        /// Matches any character other than tab, CR, LF and printable ASCII from space to tilde.
        /// </summary>
        private static readonly Regex BAD_STR_RE = new Regex("[^\t\r\n -~]");
        /// <summary>
        /// Returns the string unchanged when every character is printable ASCII or tab, CR or LF;
        /// otherwise the whole string comes back as space-separated hex of its ASCII encoding,
        /// where non-ASCII characters become the '?' byte, and the hex is cut to _MAX_DEBUG_LENGTH.
        /// </summary>
        public string SafeString(string str)
        {
            if(BAD_STR_RE.IsMatch(str)) {
                return hexify(System.Text.Encoding.ASCII.GetBytes(str));
            }
            return str;
        }

        /// <summary>
        /// Final output stage: prints when printing is on and, independently, appends the same
        /// timestamped line to the rolling trace.
        /// </summary>
        private static void _plog(string msgText, string id)
        {
            if(id == null) {
                id = "";
            }
            if(_debugPrint) {
                ConsoleOut(id + msgText);
            }
            if(null != _rollingTrace) {
                _rollingTrace[_rtIndex].Add(id + msgText);
                // When the current block reaches 1000 lines, the index moves to the next slot,
                // wrapping to 0, and that slot gets a new list, discarding the oldest block.
                // Example: with 50 blocks, filling block 49 moves the index to 0 and drops what
                // block 0 held.
                if(_rollingTrace[_rtIndex].Count >= ROLLING_TRACE_BLOCK_SIZE) {
                    _rtIndex++;
                    if(_rtIndex >= _rollingTrace.Length) {
                        _rtIndex = 0;
                    }
                    _rollingTrace[_rtIndex] = new List<string>();
                }
            }
        }

        /// <summary>
        /// Builds the line as prefix, then 'subsystem!' when show_cat is on, then the level tag and
        /// the text, then truncates it and prepends the local time.
        /// </summary>
        private void _log(string msgText, string subsystem, uint level, uint maxDebugLen)
        {
            string now  = DateTime.Now.ToString() + " ";
            msgText = _prefix + (_showCat ? subsystem + "!" : "") + LEVEL_STR[level] + msgText;
            // uint.MaxValue asks for the current global limit, read here rather than at the call.
            if(maxDebugLen == uint.MaxValue) {
                maxDebugLen = _MAX_DEBUG_LENGTH;
            }
            // A limit of 0 means no truncation; otherwise the text is cut to the limit and '.....'
            // appended, so a line can be five characters longer than the limit, plus the
            // timestamp. Example: limit 10 and a 25-character line give 10 characters plus
            // '.....'.
            if(maxDebugLen > 0 && msgText.Length > maxDebugLen) {
                msgText = msgText.Substring(0, (int)maxDebugLen) + ".....";
            }
            _plog(msgText, now);
        }

        private static void _dumpRollingTraceBlock(uint i, Regex filter)
        {
            // Slots not yet written since the trace was enabled are null and skipped.
            if(null != _rollingTrace[i]) {
                foreach (string msg in _rollingTrace[i]) {
                    if(null == filter || filter.IsMatch(msg)) {
                        ConsoleOut(msg);
                    }
                }
            }
        }

        /// <summary>
        /// Prints the trace oldest first: the slots after the current index, then from 0 up to and
        /// including the current one. A non-null filter keeps only matching lines. Does nothing
        /// when the trace is off.
        /// </summary>
        public static void dumpRollingTrace(Regex filter)
        {
            if(_rtIndex != uint.MaxValue) {
                for(uint i = _rtIndex + 1; i < _rollingTrace.Length; i++) {
                    _dumpRollingTraceBlock(i, filter);
                }
                for(uint i = 0; i <= _rtIndex; i++) {
                    _dumpRollingTraceBlock(i, filter);
                }
            }
        }

        public void binary(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void binary(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void binary(string header, byte[] data, string subsystem, uint level)
        {
            binary(header, data, subsystem, level, _MAX_DEBUG_LENGTH);
        }

        /// <summary>
        /// Skips building the closure when no output is active; otherwise passes a Func so the hex
        /// dump is built only if the subsystem and level pass. The dump is limited by maxDebugLen
        /// and the whole line is truncated again in _log.
        /// </summary>
        public void binary(string header, byte[] data, string subsystem, uint level, uint maxDebugLen)
        {
            if(_anyDebugWanted) {
                Func<string> f = () =>
                    {
                    // A null array shows as the header followed by 'null', since hexify returns an
                    // empty string for it.
                    return header + ( data == null ? "null" : "" ) + hexify(data, maxDebugLen);
                };
                msg(f, subsystem, level, maxDebugLen);
            }
        }

        public static string hexify(byte[] data)
        {
            return hexify(data, _MAX_DEBUG_LENGTH, " ");
        }

        public static string hexify(byte[] data, uint maxDebugLen)
        {
            return hexify(data, maxDebugLen, " ");
        }

        public static string hexify(byte[] data, string separator)
        {
            return hexify(data, _MAX_DEBUG_LENGTH, separator);
        }

        /// <summary>
        /// Writes lowercase two-digit hex per byte, joined by separator, with null treated as
        /// empty. Each byte takes seglen = 2 + separator length characters.
        /// </summary>
        public static string hexify(byte[] data, uint maxDebugLen, string separator)
        {
            if(separator == null) {
                separator = "";
            }
            int len    = data == null ? 0 : data.Length;
            int seglen = 2 + separator.Length;
            if(len == 0) {
                return "";
            }
            // Limits the byte count so the output stays close to maxDebugLen. Example: limit 10000
            // with a one-space separator gives seglen 3; 5000 bytes exceed ceil(10000/3) = 3334,
            // so 3333 bytes are shown in 9998 characters. Exactly 3334 bytes are not cut and give
            // 10001 characters.
            if((maxDebugLen > 0) && (len > Math.Ceiling((double)maxDebugLen / seglen))) {
                len = (int)(maxDebugLen / seglen);
            }
            // The first byte is written before the loop, so at least one byte appears even when
            // the computed count is 0, as with a limit smaller than seglen.
            var buff   = new System.Text.StringBuilder(data[0].ToString("x2"), len * seglen);
            for(int i = 1; i < len; i++) {
                buff.Append(separator);
                buff.Append(data[i].ToString("x2"));
            }
            return buff.ToString();
        }

        public void msg(string msgText)
        {
            msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void msg(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void msg(string msgText, uint level)
        {
            msg(msgText, "", level, _MAX_DEBUG_LENGTH);
        }

        public void msg(string msgText, string subsystem, uint level)
        {
            msg(msgText, subsystem, level, _MAX_DEBUG_LENGTH);
        }

        public void msg(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void msg(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void msg(Func<string> msgText, uint level)
        {
            msg(msgText, "", level, _MAX_DEBUG_LENGTH);
        }

        public void msg(Func<string> msgText, string subsystem, uint level)
        {
            msg(msgText, subsystem, level, _MAX_DEBUG_LENGTH);
        }

        public void msg(Func<string> msgText, string subsystem, uint level, uint maxDebugLen)
        {
            msg((object)msgText, subsystem, level, maxDebugLen);
        }

        /// <summary>
        /// All string and Func overloads end here. The message is only evaluated and formatted when
        /// _wanted approves, so a costly Func message costs nothing when filtered out.
        /// </summary>
        public void msg(object msgText, string subsystem, uint level, uint maxDebugLen)
        {
            // Joins the instance and call subsystems with a dot, e.g. 'Janus.Comms' and 'rx' give
            // 'Janus.Comms.rx'; when either is empty they are concatenated without a dot.
            if((_subsystem.Length > 0) && (subsystem.Length > 0)) {
                subsystem = _subsystem + "." + subsystem;
            } else {
                subsystem = _subsystem + subsystem;
            }
            if(_wanted(subsystem, level, maxDebugLen)) {
                // Clamping happens after filtering, so an out-of-range level is still compared
                // with the subsystem level as given, and only its tag is capped.
                if(level > LEVEL_MAX) {
                    level = LEVEL_MAX;
                }
                if(msgText is Func<string>) {
                    msgText = ((Func<string>)msgText)();
                }
                _log((string)msgText, subsystem, level, maxDebugLen);
            }
        }

        /// <summary>
        /// Decides whether a message passes: first refreshes the custom logger choice, then rejects
        /// everything when no output is active, then compares the level with the subsystem's cached
        /// setting.
        /// </summary>
        private bool _wanted(string subsystem, uint level, uint maxDebugLen)
        {
            // Before we check, see if we decided to not do debugging
            //  Otherwise, this will generate debug messages whenever
            //  we try to do debugging.
            if(null != _onCheckCustomLogger) {
                // Reset before each pass, so a logger chosen earlier is dropped when no check
                // returns one now.
                _localCustomLogger = null;
                foreach (Debug.CustomLoggerCheck check in _onCheckCustomLogger.GetInvocationList()) {
                    _localCustomLogger = check(this);
                    if(null != _localCustomLogger) {
                        break;
                    }
                }
                // Printing follows whether a custom logger exists: off when none is offered, and
                // on when one appears, with the level forced to INFO and the patterns parsed if
                // needed. This setLevel call overrides any level chosen before.
                if(null ==  _localCustomLogger && _debugPrint) {
                    setPrint(false);
                } else if(null != _localCustomLogger && !_debugPrint) {
                    // There IS a custom logger, so we
                    // must initialize all the debug.
                    setLevel(LEVEL_INFO);    // INFO == 2
                    if(_subsystemPatterns.Count == 0) {
                        _processSubSystemPatterns(_debugSubSystems);
                    }
                    setPrint(true);
                }
            }

            if(!_anyDebugWanted) {
                return false;
            }

            // First, check if there is a specific level requested for this subsystem.
            int ss;
            // Looped rather than a single lookup, so the read repeats until an entry for this name
            // is present in whichever dictionary _subsystems currently refers to.
            while(!_subsystems.TryGetValue(subsystem, out ss)) {
                // new subsystem.  Go figure out the appropriate setting.
                _initSubsystem(subsystem);
            }

            // Example: with '*' the entry is -1, so the global level applies; with an entry of 2,
            // a LEVEL_DEBUG (3) message is rejected because 3 > 2; -2 is always rejected.
            if(ss == -1) {
                ss = (int)_debugLevel;    // The setting wasn't specifically set - use global level.
            }
            if((ss < 0) || (level > ss)) {
                return false;
            }
            return true;
        }

        /* Specific log levels */
        public void e(string msgText)
        {
            // The e, w, i, d and v helpers only fix the level; each passes the global length limit
            // as it stands at call time.
            msg(msgText, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void e(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void e(string msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_ERROR, maxDebugLen);
        }

        public void e(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void e(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void e(Func<string> msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_ERROR, maxDebugLen);
        }

        public void w(string msgText)
        {
            msg(msgText, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void w(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void w(string msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_WARNING, maxDebugLen);
        }

        public void w(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void w(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void w(Func<string> msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_WARNING, maxDebugLen);
        }

        public void i(string msgText)
        {
            msg(msgText, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void i(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void i(string msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_INFO, maxDebugLen);
        }

        public void i(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void i(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void i(Func<string> msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_INFO, maxDebugLen);
        }

        public void d(string msgText)
        {
            msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void d(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void d(string msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, maxDebugLen);
        }

        public void d(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void d(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void d(Func<string> msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, maxDebugLen);
        }

        public void v(string msgText)
        {
            msg(msgText, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void v(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void v(string msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_VERBOSE, maxDebugLen);
        }

        public void v(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void v(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void v(Func<string> msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_VERBOSE, maxDebugLen);
        }


        /* Binary */
        public void ebin(string header, byte[] data)
        {
            // The *bin helpers route through binary with a fixed level, as the text helpers do for
            // msg.
            binary(header, data, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void ebin(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void ebin(string header, byte[] data, string subsystem, uint maxDebugLen)
        {
            binary(header, data, subsystem, LEVEL_ERROR, maxDebugLen);
        }

        public void wbin(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void wbin(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void wbin(string header, byte[] data, string subsystem, uint maxDebugLen)
        {
            binary(header, data, subsystem, LEVEL_WARNING, maxDebugLen);
        }

        public void ibin(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void ibin(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void ibin(string header, byte[] data, string subsystem, uint maxDebugLen)
        {
            binary(header, data, subsystem, LEVEL_INFO, maxDebugLen);
        }

        public void dbin(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void dbin(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void dbin(string header, byte[] data, string subsystem, uint maxDebugLen)
        {
            binary(header, data, subsystem, LEVEL_DEBUG, maxDebugLen);
        }

        public void vbin(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void vbin(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void vbin(string header, byte[] data, string subsystem, uint maxDebugLen)
        {
            binary(header, data, subsystem, LEVEL_VERBOSE, maxDebugLen);
        }

        // Configuration methods.
        private static readonly Regex MATCH_SUBSYSTEMS  = new Regex("[^,]+");
        private static readonly Regex MATCH_SUBSYSTEM   = new Regex("^([^:=]*)([:=]?)(.*)");
        /// <summary>
        /// Parses a comma-separated list. 'name=value' entries set the options show_cat, max_debug
        /// and rolling_trace_blocks; other entries are 'pattern' or 'pattern:level', and a leading
        /// '-' turns the subsystem off. Options not listed fall back to defaults, and all cached
        /// subsystem levels are recomputed afterwards.
        /// </summary>
        private static          void _processSubSystemPatterns(string patterns)
        {
            MatchCollection matches;
            Match           match;
            string          lvalue;
            string          op;
            int?            nrvalue;
            int             value;

            // debug=foo,-foo.bar,-foo.*,foo.*.*.bar

            matches = MATCH_SUBSYSTEMS.Matches(patterns);
            // Reparsing starts over: the patterns and all three options return to defaults before
            // the list is applied.
            _subsystemPatterns = new List<SubsysMatch>();
            _showCat = false;
            _MAX_DEBUG_LENGTH = DEFAULT_MAX_DEBUG_LENGTH;
            _rollingTraceBlocks = DEFAULT_ROLLING_TRACE_BLOCKS;
            foreach (Match found in matches) {
                // Splits an entry into name, operator (':', '=' or none) and the rest. Example:
                // 'foo:3' gives 'foo', ':', '3'; '-foo.bar' gives '-foo.bar', '', ''.
                match = MATCH_SUBSYSTEM.Match(found.ToString());
                lvalue = match.Groups[1].Value;
                op = match.Groups[2].Value;
                nrvalue = Int.ParseOrNull(match.Groups[3].Value);
                if(op == "=") {
                    // General Option
                    if(lvalue == "show_cat") {
                        // show_cat is on only for a number above zero; max_debug and
                        // rolling_trace_blocks use their defaults when the value is not a number.
                        _showCat = nrvalue.HasValue && nrvalue > 0;
                    } else if(lvalue == "max_debug") {
                        _MAX_DEBUG_LENGTH = (uint)(nrvalue ?? (int)DEFAULT_MAX_DEBUG_LENGTH);
                    } else if(lvalue == "rolling_trace_blocks") {
                        _rollingTraceBlocks = (uint)(nrvalue ?? (int)DEFAULT_ROLLING_TRACE_BLOCKS);
                    }
                } else {
                    // Debug level Option
                    // Set undefined nrvalue to the debug_level
                    // Also, if lvalue starts with -, turn it off
                    value = nrvalue ?? -1;
                    // A '-' entry forces -2 (off) whatever level was given; an entry without a
                    // number stores -1, so the global level applies.
                    if(lvalue[0] == '-') {
                        lvalue = lvalue.Substring(1);
                        value = -2;
                    }
                    // A '.' matches any character.  I suppose we could '\\Q' and '\\E' these out...
                    lvalue = lvalue.Replace(".", "\\.").Replace("*", ".*");
                    // Two patterns per entry: one for the exact name and one for any name that
                    // starts with it followed by a dot, so 'foo' also covers 'foo.bar'. '*'
                    // becomes '.*', so '-foo.*' gives '^foo\..*$' and '^foo\..*\.'.
                    _subsystemPatterns.Add(new SubsysMatch("^" + lvalue + "$", value));
                    _subsystemPatterns.Add(new SubsysMatch("^" + lvalue + "\\.", value));
                }
            }
            {
                // Swaps in a new cache and recomputes every name seen so far, so names resolved
                // before any patterns existed, all of them off, pick up the new settings and still
                // appear in status output.
                Dictionary<string, int> subsys = _subsystems;
                _subsystems = new Dictionary<string, int>();
                foreach (string subsystem in subsys.Keys) {
                    _initSubsystem(subsystem);
                }
            }
        }

        /// <summary>
        /// Resolves one subsystem's level by testing every pattern in order; the last match wins
        /// and no match means -2 (off). Example: with '*,-Janus.Comms', 'Janus.Comms.UDP' matches
        /// '^.*$' (-1) and then '^Janus\.Comms\.' (-2), so it ends up off.
        /// </summary>
        private static void _initSubsystem(string subsystem)
        {
            bool retry;
            do {
                retry = false;
                try {
                    int values = -2;
                    foreach (SubsysMatch pattern in _subsystemPatterns) {
                        if(pattern.match.IsMatch(subsystem)) {
                            values = pattern.value;
                        }
                    }
                    _subsystems[subsystem] =  values;
                } catch(InvalidOperationException) {
                    // Oops - CF Dictionaries are not thread-safe.  So, try again
                    retry = true;
                }
            } while(retry);
        }

        /// <summary>
        /// Null or empty means '*', which matches every subsystem at the global level.
        /// </summary>
        public static void setSubsystems(string subsystems)
        {
            if( (subsystems == null) || (subsystems.Length == 0) ) {
                subsystems = "*";
            }
            _debugSubSystems = subsystems;
            _processSubSystemPatterns(subsystems);
        }

        public static void setLevel(uint level)
        {
            _debugLevel = level;
        }

        /// <summary>
        /// Recomputes _anyDebugWanted because the filter depends on it; turning printing on also
        /// prints the software version line.
        /// </summary>
        public static void setPrint(bool doPrint)
        {
            _debugPrint = doPrint;
            _anyDebugWanted = _debugPrint || ( null != _rollingTrace );
            if(_debugPrint) {
                PrintSoftwareVersion();
            }
        }

        /**
         * debug.setRollingTrace(boolean) - turn on or off a rolling trace in memory.
         *
         * @param doRollingTrace  If true, there is a rolling trace in memory.
         */

        public static void setRollingTrace(bool doRollingTrace)
        {
            // Enabling always allocates a fresh ring, discarding any existing trace, and sizes it
            // from the block count in force now.
            if(doRollingTrace) {
                _rollingTrace    = new List<string>[_rollingTraceBlocks];
                _rollingTrace[0] = new List<string>();
                _rtIndex         = 0;
            } else {
                _rollingTrace = null;
                _rtIndex      = uint.MaxValue;
            }
            _anyDebugWanted = _debugPrint || (null != _rollingTrace);
        }

        /// <summary>
        /// Every output line goes to CustomLogger, then to the logger picked by
        /// OnCheckCustomLogger, then to the Crestron console, which receives it in every case.
        /// </summary>
        public static void ConsoleOut(string msg)
        {
            if(null != _CustomLogger) {
                _CustomLogger(msg);
            }
            if(null != _localCustomLogger) {
                _localCustomLogger(msg);
            }
            CrestronConsole.PrintLine(msg);
        }

        public static void PrintSoftwareVersion()
        {
            ConsoleOut("C# Software Version: " + ProjectInfo.ProjectInfo.ProgInfo.version);
        }

        /// <summary>
        /// Gives 'TypeName#' plus the hash code as eight uppercase hex digits, or 'null'.
        /// </summary>
        public static string ObjectID(object obj)
        {
            if(obj != null) {
                return obj.GetType().Name + "#" + (obj.GetHashCode()).ToString("X8");
            } else {
                return "null";
            }
        }

        /**
         * Parse and execute a command line.
         */
        public static void ConsoleCommand(string[] command)
        {
            /*
             * debug level         0-4
             * debug rolling       on|off|print
             * debug print         on|off
             * debug showsubsystem on|off
             * debug subsystems    <subsystem-list>
             * debug status
             */
            if(command != null) {
                // command[0] is the command word itself and the argument checks start at index 1,
                // so 'debug level 3' arrives as three parts.
                string cmdline = "";
                foreach (string commandpart in command) {
                    cmdline += " " + commandpart;
                }
                DBG.d("Debug console command xxx: " + cmdline);
                // Parses the stored pattern string on first use; until then no patterns exist and
                // every subsystem resolves to off.
                if(_subsystemPatterns.Count == 0) {
                    _processSubSystemPatterns(_debugSubSystems);
                }
                if(2 == command.Length) {
                    if(command[1] == "status") {
                        ConsoleOut("Debug level: " + _debugLevel);
                        ConsoleOut("Debug subsystem pattern: " + _debugSubSystems);
                        ConsoleOut("Debug print: " + (_debugPrint ? "on" : "off"));
                        ConsoleOut("Rolling log: " + (null == _rollingTrace ? "off" : "on"));
                        ConsoleOut("Show subsystem: " + (_showCat ? "on" : "off"));
                        ConsoleOut("Registered subsystems:");
                        foreach (KeyValuePair<string, int> subsys in _subsystems) {
                            // -2 shows as off and -1 as default, meaning the global level.
                            ConsoleOut("  " + subsys.Key + ": " + (subsys.Value == -2 ? "off" : subsys.Value == -1 ? "default" : subsys.Value.ToString()));
                        }
                    } else {
                        _debugHelp();
                    }
                } else if(3 == command.Length) {
                    if(command[1] == "level") {
                        // Accepts only 0 to LEVEL_MAX; anything else, including text that is not a
                        // number, prints the usage line.
                        int? level = Int.ParseOrNull(command[2]);
                        if( (null == level) || (level < 0) || (level > LEVEL_MAX) ) {
                            ConsoleOut("debug level <0-" + LEVEL_MAX + ">");
                        } else {
                            setLevel((uint)level);
                        }
                    } else if(command[1] == "rolling") {
                        if((command[2] == "on") || (command[2] == "off")) {
                            // 'on' replaces any existing trace with an empty one; 'print' dumps it
                            // unfiltered.
                            setRollingTrace(command[2] == "on");
                        } else if(command[2] == "print") {
                            dumpRollingTrace(null);
                        } else {
                            ConsoleOut("debug rolling <on|off|print>");
                        }
                    } else if(command[1] == "print") {
                        if((command[2] == "on") || (command[2] == "off")) {
                            setPrint(command[2] == "on");
                        } else {
                            ConsoleOut("debug print <on|off>");
                        }
                    } else if(command[1] == "showsubsystem") {
                        if((command[2] == "on") || (command[2] == "off")) {
                            // Set directly, so the next setSubsystems call turns it off again
                            // unless its list sets show_cat.
                            _showCat = (command[2] == "on");
                        } else {
                            ConsoleOut("debug showsubsystem <on|off>");
                        }
                    } else if(command[1] == "subsystems") {
                        setSubsystems(command[2]);
                    } else {
                        _debugHelp();
                    }
                } else {
                    _debugHelp();
                }
            }
        }

        private static void _debugHelp()
        {
            ConsoleOut("Debug commands:");
            ConsoleOut("debug level <0-" + LEVEL_MAX + ">");
            ConsoleOut("debug rolling <on|off|print>");
            ConsoleOut("debug print <on|off>");
            ConsoleOut("debug showsubsystem <on|off>");
            ConsoleOut("debug subsystems <subsystem-list>");
            ConsoleOut("debug status");
        }
    }
}
