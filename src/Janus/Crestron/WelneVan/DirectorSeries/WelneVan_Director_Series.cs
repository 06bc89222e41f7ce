/*
 * Controls a multi-zone audio switcher over TCP and mirrors its state to a Simpl wrapper through
 * join callbacks. init stores the model, builds a fresh message handler and socket, sets the poll
 * period and queues a status heartbeat; every outgoing command goes through sendToQueue. Replies
 * come back through the nested handler into OnCompleteMessageReceived, which parses zone reports
 * with one regex or routes untagged text by its tag, then calls the update methods that raise the
 * analog and digital array callbacks. The volume, bass and treble setters publish their value at
 * once and open a throttle window; during that window device reports are held as per-zone targets
 * and a timer releases them later. Per-zone state lives in 16-slot arrays indexed by zone number,
 * and the model field sets the zone limits, the source names and the zone remapping throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

using Janus.Debug;
using Janus.Timer;

namespace Janus.Crestron.WelneVan.DirectorSeries
{
    /// <summary>
    /// WelneVan Director Series.
    /// 
    /// This class is responsible for the comms to/from and control of a WelneVan - Director Series via Ethernet.
    /// 
    /// 
    /// This driver also requires 
    /// - the dependency dll's from the Janus.Library project - Version 1.0.5 or greater to compile.
    /// - SimplSharpHelperInterface dll - Version 2.12.2 or greater 
    /// 
    /// 
    /// When adding a Janus dll to a Simpl library (as this class does), it must be locked down to a specific version otherwhise the S+ Analyse tools will not 
    /// detect the dependency.
    /// 
    /// This is equally true for the Janus Library dll as it is for the Telnet Comms dll's.
    /// 
    /// </summary>
    public partial class AVSwitcher : IDisposable
    {
        #region Debug mechanisms
        /// <summary>
        /// Global debug instance for this class - used unless specific modules elect otherwise
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(AVSwitcher).FullName);
        #endregion

        #region Delegates
        /// <summary>
        /// 
        /// Handles the analog output callbacks
        /// Associate with A# callback in Simpl wrapper
        /// 
        /// </summary>
        /// <param name="value">the analog join number</param>
        /// <param name="value2">value to set the analog output to</param>
        public delegate void TwoIntParamDelegate(uint value, uint value2);

        /// <summary>
        /// Associate with S# callback in Simpl wrapper
        /// </summary>
        /// <param name="value"></param>
        /// <param name="value2"></param>
        public delegate void StringIntParamDelegate(uint value, SimplSharpString value2);

        /// <summary>
        /// Associate with S# callback in Simpl wrapper
        /// </summary>
        /// <param name="value"></param>
        /// <param name="value2"></param>
        /// <param name="str"></param>
        public delegate void StringArrayParamDelegate(uint value, uint value2, SimplSharpString str);

        /// <summary>
        /// Associate with A# callback in Simpl wrapper
        /// </summary>
        /// <param name="value"></param>
        /// <param name="value2"></param>
        /// <param name="value3"></param>
        public delegate void IntArrayParamDelegate(uint value, uint value2, uint value3);


        #endregion

        #region D/A/S Joins
        /// <summary>
        /// These are the digital join numbers which need to be associated with callback pointers in
        /// the Simpl wrapper
        /// </summary>
        /// <remarks>
        /// Simpl # callback definition needs to match UShortCallbackFn exactly
        /// </remarks>
        public enum DigitalJoin
        {
            /// <summary>
            /// Join passed to DigitalOutCallbackFn by SendConnStatus: 1 when the handler reports
            /// operational, 0 after a connected state is lost.
            /// </summary>
            CONNECTED = 1
        }

        /// <summary>
        /// First argument to DigitalOutArrayCallbackFn; the zone number goes second and the value
        /// third. updateGroup drives IN_GROUP_1 to IN_GROUP_4 together, so at most one of them is
        /// high for a zone.
        /// </summary>
        public enum DigitalArrayJoin
        {
            POWER = 1,
            LOUDNESS = 5,
            MUTE = 10,
            IN_GROUP_1 = 11,
            IN_GROUP_2 = 12,
            IN_GROUP_3 = 13,
            IN_GROUP_4 = 14
        }

        /// <summary>
        /// Values stored in model by init; each also indexes MAX_ZONES, so D4600 gives 8 zones,
        /// M4800 6, M6400 10 and D2800 4.
        /// </summary>
        public enum Models
        {
            D4600 = 1,
            M4800 = 2,
            M6400 = 3,
            D2800 = 4
        }

        /// <summary>
        /// A# analog array join definitions - to be associated with a callback pointer
        /// </summary>
        /// <remarks>
        /// Simpl # callback definition needs to match UShortCallbackFn exactly
        /// </remarks>
        public enum AnalogArrayJoin
        {
            /// <summary>
            /// Analog array joins passed first to AnalogOutArrayCallbackFn, followed by zone and
            /// value. SOURCE carries a source number, for example 9 to 12 for digital inputs or 13
            /// to 15 from Inputs.
            /// </summary>
            VOLUME = 6,
            BASS = 7,
            TREBLE = 8,
            SOURCE = 9
        }

        /// <summary>
        /// Volume range 0 to 100 in steps of 2. Unlike bass and treble, the level is sent to the
        /// device and shown on the join without any shift.
        /// </summary>
        public enum Volumes
        {
            MIN = 0,
            MAX = 100,
            INCREMENT = 2,
            OFFSET = 0
        }

        /// <summary>
        /// Bass is held on a 0 to 20 scale on the join side. The device value is that value minus
        /// OFFSET, so 0..20 is sent as -10..10, and a device report of -3 is shown as 7.
        /// </summary>
        public enum Bass
        {
            MIN = 0,
            MAX = 20,
            INCREMENT = 1,
            OFFSET = 10
        }

        /// <summary>
        /// Uses the same 0 to 20 scale and offset of 10 as Bass, applied in setTreble and in both
        /// treble report paths.
        /// </summary>
        public enum Treble
        {
            MIN = 0,
            MAX = 20,
            INCREMENT = 1,
            OFFSET = 10
        }

        /// <summary>
        /// Source numbers for the bus and local inputs on D4600 and D2800. getSwitchId turns 13, 14
        /// and 15 into DXa, DXb and LX for commands, and updateSwitch turns BX and LX reports back
        /// into these numbers.
        /// </summary>
        private enum Inputs
        {
            BUS_A = 13,
            BUS_B = 14,
            LOCAL = 15
        }

        /// <summary>
        /// Element positions within a line of the system status csv
        /// </summary>
        private enum csvMap
        {
            /// <summary>
            /// Positions are 1-based and counted by processCsvLine as it cuts off each
            /// comma-terminated field, so NAME is the first field. Only POWER_STATE, INPUT, VOLUME,
            /// BASS, TREBLE and GROUP trigger updates.
            /// </summary>
            NAME = 1,
            NUMBER = 2,
            POWER_STATE = 3,
            INPUT = 4,
            VOLUME = 5,
            BASS = 6,
            TREBLE = 7,
            EQ = 8,
            GROUP = 9,
            TEMP = 10,
            SIG_SENSE = 11
        }

        /// <summary>
        /// S# definitions to be associated with a callback pointer
        /// </summary>
        /// <remarks>
        /// Simpl # callback definition needs to match UShortCallbackFn exactly
        /// </remarks>
        public enum SerialJoin
        {
            /// <summary>
            /// Serial join given to StrOutCallbackFn with the text CONNECTED or DISCONNECTED.
            /// </summary>
            CONNECTION_STATUS = 1
        }


        #endregion

        #region Member Vars

        /// <summary>
        /// A# Output callback declaration
        /// </summary>
        public TwoIntParamDelegate AnalogOutCallbackFn { get; set; }
        /// <summary>
        /// D# Output callback declaration
        /// </summary>
        public TwoIntParamDelegate DigitalOutCallbackFn { get; set; }
        /// <summary>
        /// S# Output callback declaration
        /// </summary>
        public StringIntParamDelegate StrOutCallbackFn { get; set; }
        /// <summary>
        /// S# array output callback function declaration to set text
        /// </summary>
        public StringArrayParamDelegate StrOutArrayCallbackFn { get; set; }
        /// <summary>
        /// A# Output callback declaration
        /// </summary>
        public IntArrayParamDelegate AnalogOutArrayCallbackFn { get; set; }

        /// <summary>
        /// D# Output callback declaration
        /// </summary>
        public IntArrayParamDelegate DigitalOutArrayCallbackFn { get; set; }

        private SimplSharpString _strMessage = "";
        /// <summary>
        /// Target timers flush held reports 3000 ms after the last one; throttle timers end the
        /// throttle window 5000 ms after the last local set. The constructor creates each pair and
        /// Dispose releases it.
        /// </summary>
        private AsyncTimer targetVolumeTimer;
        private AsyncTimer throttleVolumeTimer;
        private AsyncTimer targetBassTimer;
        private AsyncTimer  throttleBassTimer;
        private AsyncTimer targetTrebleTimer;
        private AsyncTimer  throttleTrebleTimer;
        
        /// <summary>
        /// Zone count per model, indexed by the Models value. Slot 0 covers a model of 0, the value
        /// before init runs. validZoneForModel and validZoneGroupForModel use this entry as an
        /// upper bound only.
        /// </summary>
        private int[] MAX_ZONES = { 0, 8, 6, 10, 4 };
        /// <summary>
        /// Last known values per zone, indexed directly by zone number, so zones 0 to 15 fit. The
        /// step setters read these to compute the next value, and the flush timers start at slot 1.
        /// </summary>
        private int[] zoneVolume = new int[16];
        /// <summary>
        /// updateVolume stores the newest report here while throttleVolume is set, replacing any
        /// earlier held value for that zone.
        /// </summary>
        private int[] zoneTargetVolume = Enumerable.Repeat(-1, 16).ToArray();     // -1: no target
        /// <summary>
        /// True from a local setVolume until throttleVolumeTimer fires; while it is set, incoming
        /// volume reports are held instead of being shown.
        /// </summary>
        private bool throttleVolume = false;
        /// <summary>
        /// Bass per zone on the 0 to 20 join scale, with the offset already added.
        /// </summary>
        private int[] zoneBass = new int[16];
        /// <summary>
        /// Held bass reports, filled by updateBass while throttleBass is set.
        /// </summary>
        private int[] zoneTargetBass = Enumerable.Repeat(-1, 16).ToArray();     // -1: no target
        /// <summary>
        /// Set by _restartThrottleBassTimer and cleared by _onThrottleBassTimer.
        /// </summary>
        private bool throttleBass = false;
        private int[] zoneTreble = new int[16];
        /// <summary>
        /// Held treble reports, filled by updateTreble while throttleTreble is set.
        /// </summary>
        private int[] zoneTargetTreble = Enumerable.Repeat(-1, 16).ToArray();     // -1: no target
        private bool throttleTreble = false;
        /// <summary>
        /// 1 means muted. Only mute and unmute replies write it, and setMuteToggle reads it to
        /// choose the opposite command.
        /// </summary>
        private int[] zoneMute = new int[16];
        /// <summary>
        /// Group number last reported per zone, 0 at start. updateGroup compares against it, and
        /// setGroup uses it to decide between joining and leaving.
        /// </summary>
        private int[] zoneGroup = new int[16];

        /// <summary>
        /// Message handler which coordinates message sends and matches replies
        /// </summary>
        /// <see cref="CrestronMsgHandler"/>
        private CrestronSharpMsgHandler _msgHandlerNew;

        /// <summary>
        /// Simple boolean flag to remember what our last state is.
        /// As we cannot be certain what our initial state is, start
        /// with a null value
        /// </summary>
        private bool? _connected;
        #endregion

        #region Properties and constructors/destructors
        /// <summary>
        /// Set only by init. Before that it is 0, which makes MAX_ZONES give 0 and sends most model
        /// switches to their default branch.
        /// </summary>
        private int model;
        /// <summary>
        /// Looks up MAX_ZONES by model. A model outside 0 to 4 throws inside the try; the error is
        /// logged and 0 is returned.
        /// </summary>
        public int maxZones {
            get 
            { 
                try
                {
                    return MAX_ZONES[model];
                }
                catch 
                {
                    DBG.e(string.Format("Invalid model {0}, in MAX_ZONE", model));
                    return 0;
                }
            }
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <remarks>Sets the <see cref="CrestronMsgHandler"/> and instantiates any local vars</remarks>
        public AVSwitcher()
        {
            // A handler exists from construction, so Dispose always finds one. CreateTCPConnection
            // tears this one down and builds a replacement that is given a socket.
            _msgHandlerNew =  new CrestronSharpMsgHandler(this);

            targetVolumeTimer = new AsyncTimer("targertVolTimer");
            throttleVolumeTimer = new AsyncTimer("throttleVolumeTimer");
            targetBassTimer = new AsyncTimer("targertBassTimer");
            throttleBassTimer = new AsyncTimer("throttleBassTimer");
            targetTrebleTimer = new AsyncTimer("targertTrebleTimer");
            throttleTrebleTimer = new AsyncTimer("throttleTrebleTimer");
            // Each timer calls back into this instance; init assigns the same callbacks again
            // after connecting.
            targetVolumeTimer.Callback = _onTargetVolumeTimer;
            throttleVolumeTimer.Callback = _onThrottleVolumeTimer;
            targetBassTimer.Callback = _onTargetBassTimer;
            throttleBassTimer.Callback = _onThrottleBassTimer;
            targetTrebleTimer.Callback = _onTargetTrebleTimer;
            throttleTrebleTimer.Callback = _onThrottleTrebleTimer;
        }


        bool disposed;
        /// <summary>
        /// Standard dispose pattern. The finalizer is suppressed because the handler and timers are
        /// released in Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the message handler and the timers
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag turns a second Dispose call into a no-op.
            if (!disposed)
            {
                if (_msgHandlerNew != null)
                {
                    // The poll timer goes first, then the connection, then the handler itself, in
                    // the same order CreateTCPConnection uses when it replaces a handler.
                    if (_msgHandlerNew._pollTimer != null)
                        _msgHandlerNew._pollTimer.Dispose();
                    _msgHandlerNew.CloseComms();
                    _msgHandlerNew.Dispose();
                }

                // All six timers are disposed whether or not disposing is true.
                if (targetVolumeTimer != null)
                    targetVolumeTimer.Dispose();
                if (throttleVolumeTimer != null)
                    throttleVolumeTimer.Dispose();

                if (targetBassTimer != null)
                    targetBassTimer.Dispose();
                if (throttleBassTimer != null)
                    throttleBassTimer.Dispose();

                if (targetTrebleTimer != null)
                    targetTrebleTimer.Dispose();
                if (throttleTrebleTimer != null)
                    throttleTrebleTimer.Dispose();

                disposed = true;
            }
        }

        /// <summary>
        /// Checks whether one step from current stays in range. UP tests current + increment
        /// against max; any other action counts as down and tests current - increment against min.
        /// For example, UP with current 99, max 100 and increment 2 gives 101 and returns false.
        /// </summary>
        public bool valueCheck(string action, double current, int max, int min, int increment)
        {
            if (action == "UP")
            {
                
                if ((current + increment) <= max)
                {
                    return true; 
                }
            }
            else if ((current - increment) >= min)
            {
                return true; 
            }
            else
            {
                return false; 
            }
            return false; 
        }

        /// <summary>
        /// Integer form of the step check, used by the step setters. With current 1, min 0 and
        /// increment 2, a DOWN step gives -1 and returns false, which makes the caller clamp to the
        /// minimum.
        /// </summary>
        public bool valueCheck(string action, int current, int max, int min, int increment)
        {
            if (action == "UP")
            {
                if ((current + increment) <= max)
                {
                    return true;
                }
            }
            else if ((current - increment) >= min)
            {
                return true;
            }
            else
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Double form of the inclusive range test below.
        /// </summary>
        public bool valueCheck(double value, int max, int min)
        {
            if (value <= max && value >= min)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Inclusive range test, so a value equal to max or min passes. setVolume, setBass and
        /// setTreble call it before sending anything.
        /// </summary>
        public bool valueCheck(int value, int max, int min)
        {
            if (value <= max && value >= min)
            {
                return true;
            }
            return false;
        }
#endregion

        #region Private functions
        private bool validateIPv4Address(string address)
        {
            var rx = new Regex(@"^\d{1,3}(\.\d{1,3}){3}$");
            return rx.Match(address).Success;
        }
        /// <summary>
        /// D4600 and D2800 accept only the bus and local sources 13 to 15. M6400 accepts any source
        /// up to 10, with no lower bound. M4800 accepts sources up to 4 and 9 to 12. Any other
        /// model, including 0, rejects every source.
        /// </summary>
        private bool validSourceForModel(int source)
        {
            bool retVal = false;
            switch (model)
            {
                case (int)Models.D4600:
                case (int)Models.D2800:
                    switch (source)
                    {
                        case (int)Inputs.BUS_A:
                        case (int)Inputs.BUS_B:
                        case (int)Inputs.LOCAL:
                            return true;
                        default:
                            break;
                    }
                    break;
                case (int)Models.M6400:
                    if (source <= 10)
                        return true;
                    return false;
                case (int)Models.M4800:
                    if (source <= 4)
                        return true;
                    if (source >= 9 && source <= 12)
                        return true;
                    break;
                default:
                    break;
            }

            return retVal;
        }
        /// <summary>
        /// On M4800 the valid zones are 1 to 4 plus 9 and 10; 9 and 10 are how device zones 5 and 6
        /// are numbered on the join side. The other models accept any zone not above their
        /// MAX_ZONES entry.
        /// </summary>
        private bool validZoneForModel(int zone)
        {
            if (model == (int)Models.M4800)
            {
                switch (zone)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 9:
                    case 10:
                        return true;
                    case 5:
                    case 7:
                    case 8:
                    default:
                        return false;
                }
            }

            // There is no lower bound, so zone 0 or a negative zone passes here. A model outside 0
            // to 4 throws from the array index.
            if (zone <= MAX_ZONES[model])
                return true;
            return false;
        }

        //This has no M4800 exclusion - as the command does not support it.
        private bool validZoneGroupForModel(int zone)
        {
                // Uses the same upper bound as validZoneForModel but without the M4800 remap. On
                // M4800, zones 5 and 6 pass here and 9 or 10 do not.
                if (zone <= MAX_ZONES[model])
                    return true;
                return false;
        }
        #endregion

        #region External commands

        /// <summary>
        /// Console command handler to facilitate debugging mode.
        /// </summary>
        /// <param name="cmd">The Simpl# string delivered by the Crestron Console</param>
        /// <remarks>This is normally only heard when 401n's are ID'd 
        /// in the Crestron console manager.</remarks>
        public void ConsoleCommand(SimplSharpString cmd)
        {
            // Splits on single spaces. If the first word contains "debug" in any case, the whole
            // word array goes to the shared Debug console handler; anything else is ignored.
            string[] parts = cmd.ToString().Split(' ');
            if (parts[0].ToLower().Contains("debug"))
            {
                Janus.Debug.Debug.ConsoleCommand(parts);
                DBG.d("Debugging has been enabled");
            }
        }

        /// <summary>
        /// Queues a full status refresh: system status, all mute states, then loudness for each
        /// zone. The tags let OnCompleteMessageReceived recognise mute and loudness replies that
        /// the zone regex does not match.
        /// </summary>
        public void MessageSendHeartbeat()
        {
            DBG.i("MessageSendHeartbeat");
            sendToQueue("SYSTEMstat?", "POLL_SYSTEM");
            sendToQueue("MUTE?", "POLL_MUTE");
            // Loudness is polled for zones 1 to 8 whatever the model. Each request is tagged
            // LOUDNESS_n so the reply can be tied back to zone n.
            for(int i = 1; i <= 8; i++){
                sendToQueue("Z" +  i.ToString() + "loudness?", "LOUDNESS_" + i.ToString() );
            }
        }

        /// <summary>
        /// Create a TCP connection - set connection if already created
        /// </summary>
        /// <param name="Ip_Address"></param>
        /// <param name="Port"></param>
        /// <remarks>Once the connection matrix is established, this will instantiate the
        /// connection as per the required protocol</remarks>
        private void CreateTCPConnection(string Ip_Address, ushort Port)
        {
            // A malformed address returns before anything is torn down, so the existing handler
            // stays in place.
            if (!validateIPv4Address(Ip_Address))
            {
                DBG.e("CreateTCPConnection, Bad address passed as argument - " + Ip_Address);
                return;
            }

            CrestronConsole.PrintLine("CreateTCPConnection,  " + Ip_Address + " port = " + Port);

            // The socket is built before the old handler is removed, then given to the new handler
            // through Initialize.
            var socket = new Janus.Comms.TCPSocketClient();
            socket.Initialise(Ip_Address, Port, Janus.Comms.Socket.DEFAULT_BUFFERSIZE);

            if (_msgHandlerNew != null)     // Called again: the previous connection and its poll go first
            {
                if (_msgHandlerNew._pollTimer != null)
                    _msgHandlerNew._pollTimer.Dispose();
                _msgHandlerNew.CloseComms();
                _msgHandlerNew.Dispose();
            }
            // A fresh handler is created on each call, so the state-change subscription below is
            // attached once per handler.
            _msgHandlerNew = new CrestronSharpMsgHandler(this);

            // Subscribed before Initialize and OpenComms so that the first transition to
            // operational is seen.
            _msgHandlerNew.onConnectStateChanged += ConnectionStateChanged;            
            _msgHandlerNew.Initialize(socket);
            _msgHandlerNew.OpenComms();
            // Queues the first status refresh right after OpenComms, before any connection state
            // change has been reported.
            MessageSendHeartbeat();
        }

        /// <summary>
        /// Initialises the connection given the ip address, port, poll time and device model
        /// </summary>
        /// <param name="ipAddress"></param>
        public void init(string ipAddress, int port, int pollTime, int deviceModel)
        {
            // model must be set before connecting, because the heartbeat replies are parsed with
            // the model's zone and source rules.
            model = deviceModel;
            CreateTCPConnection(ipAddress, (ushort)port);
            // pollTime is in minutes, so 5 becomes 300000 ms. It is set after CreateTCPConnection
            // because that call replaces the handler; setting it earlier would apply it to the
            // discarded handler.
            _msgHandlerNew.PollTime = pollTime * 60000;
            // Reassigns the callbacks the constructor already set, so the timers keep pointing at
            // this instance's handlers.
            targetVolumeTimer.Callback = _onTargetVolumeTimer;
            throttleVolumeTimer.Callback = _onThrottleVolumeTimer;
            targetBassTimer.Callback = _onTargetBassTimer;
            throttleBassTimer.Callback = _onThrottleBassTimer;
            targetTrebleTimer.Callback = _onTargetTrebleTimer;
            throttleTrebleTimer.Callback = _onThrottleTrebleTimer;
            
            
        }


        /// <summary>
        /// Every command gets its carriage return here, so callers pass bare command text. The tag
        /// travels with the item, and replies reach OnCompleteMessageReceived with a tag; that is
        /// how POLL_MUTE and LOUDNESS_n replies are identified.
        /// </summary>
        private void sendToQueue(string cmd, string tag)
        {
            DBG.d("sendtoQueue " + cmd);
            _msgHandlerNew.AddMessage(new Janus.MessageHandler.MessageItem(cmd + "\r", tag, 10000, 3));
            

        }

#endregion

#region Private executive functions
        /// <summary>
        /// Turns handler state changes into edge events. CONNECTED goes out on the first
        /// operational state and on each return from disconnected. DISCONNECTED goes out only after
        /// a connected state, so repeats send nothing, and neither does a non-operational state
        /// before any connection.
        /// </summary>
        private void ConnectionStateChanged(int newState, int oldState)
        {
            if (newState == MessageHandler.MessageHandlerBase.OPERATIONAL)
            {
                DBG.d("CONNECTED");
                // _connected starts null, so the very first operational report always publishes
                // CONNECTED.
                if ((_connected == false) || (_connected == null))
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);
                }
            }
            else
            {
                DBG.d("DISCONNECTED");
                if (_connected == true)
                {
                    _connected = false;

                    SendConnStatus("DISCONNECTED", 0);
                }
            }

        }

        /// <summary>
        /// Complete message received - from the <see cref="CrestronMsgHandler"/> (TCP Socket login within this class) after 
        /// the terminator character has been detected.
        /// 
        /// Message parser detects here what to do next based on the handshake states.
        /// </summary>
        /// <param name="data">Data which was received</param>
        internal void OnCompleteMessageReceived(string data, string tag)
        {
            DBG.d("OnCompleteMessageReceived :: " + data);
            // do a couple of matches
            Match m = Regex.Match(data, @"(Z|GRP|DXO)(\w[0-9ab]?)([a-z]+)([A-Z0-9-]+)?([a-z])?");
            if (m.Success)
            {
                var type = m.Groups[1].Value;
                ushort zone = 0;
                var cmd = m.Groups[3].Value;
                string source = "";
                string param = "";

                // Group 5 is appended only when group 4 matched, so a source reply such as DXa
                // arrives as the single param DXa.
                if (m.Groups[4].Value != "")
                {
                    param = m.Groups[4].Value;
                    DBG.v("Param :: " + param);
                    if (m.Groups[5].Value != "")
                        param += m.Groups[5].Value;
                }
                // Group 2 holds a zone number or a digital zone letter. convertDigiZoneToZone
                // returns 0 when it cannot map it, and the zone check below then drops the reply.
                zone = (ushort)convertDigiZoneToZone(m.Groups[2].Value);
                DBG.v("RX CMD :: type : " + type + " Zone : " + zone + " Cmd : " + cmd);

                if (zone != 0)
                {
                    // Each case feeds the same update methods the system status parser uses, so
                    // polled and spontaneous reports take one path to the joins. The array
                    // callbacks are called without a null check, so the wrapper has to register
                    // them before replies arrive.
                    switch (cmd)
                    {
                        case "on":
                            updatePower(zone, 1);
                            break;
                        case "off":
                            updatePower(zone, 0);
                            break;
                        case "mute":
                            // The state is stored before the join is raised, so a later
                            // setMuteToggle sees the device's latest mute report.
                            zoneMute[Convert.ToUInt32(zone)] = 1;
                            DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.MUTE, Convert.ToUInt32(zone), 1);
                            break;
                        case "unmute":
                            zoneMute[Convert.ToUInt32(zone)] = 0;
                            DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.MUTE, Convert.ToUInt32(zone), 0);
                            break;
                        case "vol":
                            // param stays empty when group 4 did not match, and int.Parse then
                            // throws.
                            updateVolume(zone, int.Parse(param));
                            break;
                        case "loudness":
                            // The loudness parameter is passed straight through as the join value,
                            // so it must parse as an unsigned number.
                            DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.LOUDNESS, Convert.ToUInt32(zone), uint.Parse(param));
                            break;
                        case "source":
                            // source is always empty here. updateSwitch only uses it when the zone
                            // is 0, and this branch runs only for non-zero zones.
                            updateSwitch(zone, source, param);
                            break;
                        case "grp":
                            updateGroup(zone, int.Parse(param));
                            break;
                        // For a single-digit zone followed by bass, the regex takes the b into
                        // group 2 and leaves ass as the command. Z3bass-2 gives group 2 as 3b,
                        // which convertDigiZoneToZone strips to zone 3, and -2 plus the offset of
                        // 10 is published as 8.
                        case "ass":
                            updateBass(zone, int.Parse(param) + (int)Bass.OFFSET);
                            break;
                        case "treble":
                            // Treble keeps its full command word because t cannot be taken into
                            // group 2. Z2treble1 is published as 1 + 10 = 11.
                            updateTreble(zone, int.Parse(param) + (int)Treble.OFFSET);
                            break;
                        default:
                            DBG.v("RX CMD : Not Processed : " + cmd);
                            DBG.v("RX String : Not Processed : " + data);
                            break;
                    }
                }
            }
            else if (tag == "POLL_MUTE")
            {
                DBG.d("Mute Poll Found :: " + tag);
                // The mute reply is read as space-separated numbers, with token i giving zone i +
                // 1. The loop stops one short of the last token, so a reply of four tokens sets
                // zones 1 to 3. Each token used must parse as an unsigned number.
                var tokens = data.Split(' ');
                for (var i = 0; i < (tokens.Length - 1); i++)
                {
                    DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.MUTE, Convert.ToUInt32(i + 1), uint.Parse(tokens[i]));
                }
            }
            else if (tag.Contains("LOUDNESS"))
            {
                // Only replies the zone regex did not match land here. They are recognised by the
                // LOUDNESS_n tag from the heartbeat or setLoudness, and n is parsed back out as
                // the zone.
                tag = tag.Replace("LOUDNESS_", "");
                var zone = int.Parse(tag);
                DBG.d("LOUDNESS RX [" + zone + "] :: " + data);
                // Anything other than exactly "on", including "on" with trailing characters, is
                // published as 0.
                var state = (data =="on") ? 1 : 0;
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.LOUDNESS, Convert.ToUInt32(zone), (uint)state);
            }
        }
#endregion

#region directive functions
        /// <summary>
        /// Parses the line delimited system status response (SystemStat)
        /// </summary>
        /// <param name="csv"></param>
        public void parseSystemStat(string csv)
        {
            // The separator is appended so the final line is also cut out and processed.
            var sep = "\r\n";
            var count = 0;
            var data = csv + sep;

            DBG.v("parseSystemStat :: " + csv.IndexOf(sep));
            // Each pass removes one line plus its two separator characters. count is the line
            // number, starting at 1 for the first line, which processCsvLine skips.
            while (data.IndexOf(sep) != -1)
            {
                count++;
                var line = data.Substring(0, data.IndexOf(sep));
                data = data.Remove(0, line.Length + 2);
                // Lines naming Digital Out A or B are forced to line numbers 10 and 11, which
                // processCsvLine turns into zones 9 and 10. Lines after them keep counting from
                // there.
                if (line.Contains("Digital Out A"))
                {
                    count = 10;
                }
                else if (line.Contains("Digital Out B"))
                {
                    count = 11;
                }
                processCsvLine(count, line);
            }
        }

        /// <summary>
        /// Internal line processor for csv lines
        /// </summary>
        /// <param name="lineNo">the line number from the original file (0-10)</param>
        /// <param name="line">the current line re: lineNo</param>
        internal void processCsvLine(int lineNo, string line)
        {
            var count = 0;
            var sep = ",";
            var data = "";
            if (lineNo != 1)
            {
                while (line.IndexOf(sep) != -1)
                {
                    count++;
                    data = line.Substring(0, line.IndexOf(sep));
                    line = line.Remove(0, data.Length + 1);
                    DBG.v("csv line value [" + count + "] :: " + data);
                    updateFromCsv(lineNo - 1, count, data);
                }
            }
        }

        /// <summary>
        /// Internal element processor given the line number and the element number which is passed in 
        /// from the CSV processor
        /// </summary>
        /// <param name="zone">The zone number</param>
        /// <param name="element">The element number from the current line as per the CSV definition</param>
        /// <param name="value">The current value</param>
        internal void updateFromCsv(int zone, int element, string value)
        {
            // Dispatches by field position. NAME, NUMBER, EQ and any field past GROUP are read but
            // ignored.
            int val = 0;
            switch (element)
            {
                case(int)csvMap.NAME:
                    break;
                case (int)csvMap.NUMBER:             
                    break;
                case (int)csvMap.POWER_STATE:
                    // IndexOf must be greater than 0, so "on" counts only when it follows at least
                    // one character, as in a field with a leading space. "on" at position 0 yields
                    // 0.
                    updatePower(zone, (value.IndexOf("on") > 0)? 1 : 0);
                    break;
                case (int)csvMap.INPUT:
                    updateInputFromCsv(zone, value);
                    break;
                case (int)csvMap.VOLUME:
                    updateVolume(zone, int.Parse(value));
                    break;
                case (int)csvMap.BASS:
                    // The device value is shifted onto the 0 to 20 join scale, so -4 becomes 6.
                    val = int.Parse(value);
                    val = val + (int)Bass.OFFSET;
                    updateBass(zone, val);
                    break;
                case (int)csvMap.TREBLE:
                    val = int.Parse(value);
                    val = val + (int)Treble.OFFSET;
                    updateTreble(zone, val);
                    break;
                case (int)csvMap.EQ:
                    break;
                case (int)csvMap.GROUP:
                    // GROUP must be numeric. Otherwise int.Parse throws, and the rest of the
                    // status text is not processed.
                    updateGroup(zone, int.Parse(value));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Updates the source - all zones have a default first 3 chars - 13-15 are special ones
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="value"></param>
        internal void updateInputFromCsv(int zone, string value)
        {
            // Spaces are removed first so the three-character code can be read as a prefix; "MX 3"
            // becomes MX3.
            string csvValue = value.Replace(" ", "");
            // On D4600 and D2800 an MX source is handled as a bus source, so MX1 becomes BX1 and
            // updateSwitch reports it as LOCAL, 15.
            if(model == (int) Models.D4600 || model == (int) Models.D2800)
                csvValue = csvValue.Replace("MX", "BX");
            else if (model == (int)Models.M4800)
            {
                // On M4800 the status lines for zones 5 and 6 are published as zones 9 and 10,
                // matching updatePower and validZoneForModel.
                switch (zone)
                {
                    case 5:
                    case 6:
                        zone = zone + 4;
                        break;
                    default:
                        break;
                }
            }

            // The field needs at least three characters after space removal, or Substring throws.
            // The third character is the selector updateSwitch reads.
            var resultString = csvValue.Substring(0, 3);
            updateSwitch((ushort)zone,"", resultString);
        }
        
        /// <summary>
        /// M4800 maps a and b to zones 9 and 10, and M6400 maps a to d to 9 to 12. Unknown letters,
        /// and every other model, fall through to stripping letters and parsing what is left, so 3b
        /// gives 3. Text with no digits, or a number above 65535, throws and yields 0, which
        /// callers treat as no zone.
        /// </summary>
        internal int convertDigiZoneToZone(string digiZone)
        {
            switch (model)
            {
                case (int)Models.M4800:
                    switch (digiZone)
                    {
                        case "a":
                            return 9;
                        case "b":
                            return 10;
                    }
                    break;
                case (int)Models.M6400:
                    switch (digiZone)
                    {
                        case "a":
                            return 9;
                        case "b":
                            return 10;
                        case "c":
                            return 11;
                        case "d":
                            return 12;
                    }
                    break;
                default:
                    break;
            }
            int zone;
            try
            {
                zone = UInt16.Parse(Regex.Replace(digiZone, @"[a-zA-Z]+", ""));
            }
            catch (Exception e)
            {
                DBG.e(string.Format("convertDigiZoneToZone : {0} - {1}", digiZone, e.ToString()));
                zone = 0;
            }

            return zone;
                
        }

        /// <summary>
        /// Updates the source - all zones have a default first 3 chars - 13-15 are special ones
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="value"></param>
        internal void updateSwitch(ushort zone, string digiZone, string switchInfo)
        {
            //Get the switch information type
            string param1 = switchInfo.Substring(0, 2);
            // param1 above is the two-letter source kind, and param2 will hold the selector that
            // follows it. switchInfo shorter than two characters makes the Substring above throw.
            string param2 = "";
            
            //zone = 0 - we need to map the digiZone
            if (zone == 0)
            {
                // With zone 0, the zone comes from digiZone instead. If that also maps to 0, the
                // report is logged and dropped.
                zone = (ushort)convertDigiZoneToZone(digiZone);
                if (zone == 0)
                {
                    DBG.e(string.Format("updateSwitch - Could not find Digi zone: {0}", digiZone));
                    return;
                }

            }


            // Only the single character at index 2 is taken, so MX3 gives 3 and DXa gives a.
            if (switchInfo.Length > 2)
            {
                //create the param which gives the actual source selected
                param2 = switchInfo.Substring(2, 1);
            }

            
            DBG.i("updateSwitch [" + zone + "] :: param1 : " + param1 + " param2 : " + param2);
            switch (param1)
            {
                // ushort.Parse throws if param2 is empty or a letter, so MX must be followed by a
                // digit.
                case "MX": // we have a combined output source selection, so feed the switch - analog feedback
                    // no action - just output the result
                    AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), ushort.Parse(param2));
                    break;

                // Digital inputs a to d become sources 9 to 12, the same numbers getSwitchId maps
                // back to DXa to DXd.
                case "DX": // we have a digital output source select
                    switch (param2)
                    {
                        case "a":
                            if (model == (int) Models.M4800){
                                AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 9);
                            }
                            else
                            {
                                AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 9);
                            }
                            break;
                        case "b":
                            if (model == (int)Models.M4800)
                            {
                                AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 10);
                            }
                            else
                            {
                                AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 10);
                            }
                            break;
                        case "c":
                            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 11);
                            break;
                        case "d":
                            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 12);
                            break;
                        default:
                            break;
                    }
                    break;

                // Bus reports: 1 is local, 2 or a is bus A, and 3 or b is bus B, published as 15,
                // 13 and 14. Other selectors publish nothing.
                case "BX":// we have a bus source input select
                    switch (param2)
                    {
                        case "1":
                            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (uint)Inputs.LOCAL);
                            break;
                        case "2":
                        case "a":
                            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (uint)Inputs.BUS_A);
                            break;
                        case "3":
                        case "b":
                            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (uint)Inputs.BUS_B);
                            break;
                        default:
                            break;
                    }
                    break;

                // Any LX report maps to the local source, whatever the selector.
                case "LX":// we have a local source input select
                    AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (uint)Inputs.LOCAL);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Update group information
        /// </summary>
        /// <param name="zone">The zone to update</param>
        /// <param name="zoneInGroup">the group the Zone is currently assigned too</param>
        internal void updateGroup(int zone, int zoneInGroup)
        {
            // Joins are raised only when the group changes. Group 0, or anything above 4, clears
            // all four. Because zoneGroup starts at 0, a first report of 0 raises nothing.
            if (zoneGroup[zone] != zoneInGroup)
            {
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_1, Convert.ToUInt32(zone), (uint)((zoneInGroup == 1) ? 1 : 0));
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_2, Convert.ToUInt32(zone), (uint)((zoneInGroup == 2) ? 1 : 0));
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_3, Convert.ToUInt32(zone), (uint)((zoneInGroup == 3) ? 1 : 0));
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_4, Convert.ToUInt32(zone), (uint)((zoneInGroup == 4) ? 1 : 0));
                zoneGroup[zone] = zoneInGroup;
            }
        }

        /// <summary>
        /// While throttleVolume is set, a report is held as the zone's target and the 3000 ms flush
        /// timer is restarted, so only the newest report per zone is shown, 3 seconds after reports
        /// stop. Otherwise the report goes straight to the join.
        /// </summary>
        internal void updateVolume(int zone, int value)
        {
            DBG.i("updateVolume [" + zone + "] :: " + value);
            if (throttleVolume)
            {
                zoneTargetVolume[zone] = value;
                this._restartTargetVolumeTimer();
            }
            else
            {
                updateVolumeFb(zone, value);
            }
        }

        /// <summary>
        /// Walks zones 1 to 15, publishing and clearing every held target.
        /// </summary>
        private void _onTargetVolumeTimer(AsyncTimer firedBy)
        {
            for (var i = 1; i <= (zoneTargetVolume.Length - 1); i++)
            {
                if (zoneTargetVolume[i] >= 0)
                {
                    this.updateVolumeFb(i, zoneTargetVolume[i]);
                    zoneVolume[i] = zoneTargetVolume[i];
                    zoneTargetVolume[i] = -1;     // Applied: no target until the next report
                }

            }
        }
        /// <summary>
        /// Ends the window opened by _restartThrottleVolumeTimer. Later reports are shown directly,
        /// while targets already held still wait for their own flush timer.
        /// </summary>
        private void _onThrottleVolumeTimer(AsyncTimer firedBy)
        {
            throttleVolume = false;
        }


        /// <summary>
        /// Same hold-and-flush scheme as updateVolume. value is already on the 0 to 20 scale.
        /// </summary>
        internal void updateBass(int zone, int value)
        {
            DBG.i("updateBass [" + zone + "] :: " + value);
            if (throttleBass)
            {
                zoneTargetBass[zone] = value;
                this._restartTargetBassTimer();
            }
            else
            {
                updateBassFb(zone, value);
            }
            
                
        }

        /// <summary>
        /// Publishes held bass targets for zones 1 to 15 and resets each one to -1.
        /// </summary>
        private void _onTargetBassTimer(AsyncTimer firedBy)
        {
            for (var i = 1; i <= (zoneTargetBass.Length - 1); i++)
            {
                if (zoneTargetBass[i] >= 0)
                {
                    this.updateBassFb(i, zoneTargetBass[i]);
                    zoneBass[i] = zoneTargetBass[i];
                    zoneTargetBass[i] = -1;     // Applied: no target until the next report
                }

            }
        }
        /// <summary>
        /// Ends the bass throttle window 5000 ms after the last setBass.
        /// </summary>
        private void _onThrottleBassTimer(AsyncTimer firedBy)
        {
            throttleBass = false;
        }


        /// <summary>
        /// Same hold-and-flush scheme as updateVolume, with treble on the 0 to 20 scale.
        /// </summary>
        internal void updateTreble(int zone, int value)
        {
            DBG.i("updateTreble [" + zone + "] :: " + value);
            if (throttleTreble)
            {
                zoneTargetTreble[zone] = value;
                this._restartTargetTrebleTimer();
            }
            else
            {
                updateTrebleFb(zone, value);
            }
            
        }

        /// <summary>
        /// Publishes held treble targets for zones 1 to 15 and resets each one to -1.
        /// </summary>
        private void _onTargetTrebleTimer(AsyncTimer firedBy)
        {
            for (var i = 1; i <= (zoneTargetTreble.Length - 1); i++)
            {
                if (zoneTargetTreble[i] >= 0)
                {
                    updateTrebleFb(i, zoneTargetTreble[i]);
                    zoneTreble[i] = zoneTargetTreble[i];
                    zoneTargetTreble[i] = -1;     // Applied: no target until the next report
                }

            }
        }
        /// <summary>
        /// Ends the treble throttle window 5000 ms after the last setTreble.
        /// </summary>
        private void _onThrottleTrebleTimer(AsyncTimer firedBy)
        {
            throttleTreble = false;
        }

        /// <summary>
        /// On M4800, power reports for device zones 5 and 6 are published as zones 9 and 10; every
        /// other zone and model passes through. state is sent as given: 1 for on and 0 for off from
        /// both callers.
        /// </summary>
        internal void updatePower(int zone, int state)
        {
            if (model == (int)Models.M4800)
            {
                switch (zone)
                {
                    case 5:
                    case 6:
                        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.POWER, Convert.ToUInt32(zone + 4), (uint)state);
                        break;
                    default:
                        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.POWER, Convert.ToUInt32(zone), (uint)state);
                        break;
                }
            }
            else
                DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.POWER, Convert.ToUInt32(zone), (uint)state);
        }

        /// <summary>
        /// Maps 1 to "on" and every other value to "off", so setPower with state 2 sends an off
        /// command.
        /// </summary>
        public string getCmdState(int state)
        {
            return (state == 1) ? "on" : "off";
        }
        
        #endregion

        #region Throttle timers
        /// <summary>
        /// Opens or extends the 5000 ms throttle window. The flag is set first, then the timer is
        /// stopped and restarted so the window runs from the latest local change.
        /// </summary>
        private void _restartThrottleVolumeTimer()
        {
            throttleVolume = true;
            throttleVolumeTimer.Stop();
            throttleVolumeTimer.CreateTimer(5000);
        }

        /// <summary>
        /// Stop followed by CreateTimer restarts the countdown, so held targets are flushed 3000 ms
        /// after the most recent report.
        /// </summary>
        private void _restartTargetVolumeTimer()
        {
            targetVolumeTimer.Stop();
            targetVolumeTimer.CreateTimer(3000);
        }

        /// <summary>
        /// Bass counterpart of _restartThrottleVolumeTimer, with the same 5000 ms window.
        /// </summary>
        private void _restartThrottleBassTimer()
        {
            throttleBass = true;
            throttleBassTimer.Stop();
            throttleBassTimer.CreateTimer(5000);
        }

        /// <summary>
        /// Restarts the 3000 ms bass flush countdown on each held report.
        /// </summary>
        private void _restartTargetBassTimer()
        {
            targetBassTimer.Stop();
            targetBassTimer.CreateTimer(3000);
        }

        /// <summary>
        /// Treble counterpart of _restartThrottleVolumeTimer, with the same 5000 ms window.
        /// </summary>
        private void _restartThrottleTrebleTimer()
        {
            throttleTreble = true;
            throttleTrebleTimer.Stop();
            throttleTrebleTimer.CreateTimer(5000);
        }

        /// <summary>
        /// Restarts the 3000 ms treble flush countdown on each held report.
        /// </summary>
        private void _restartTargetTrebleTimer()
        {
            targetTrebleTimer.Stop();
            targetTrebleTimer.CreateTimer(3000);
        }
        #endregion

        #region Update feedbacks to core
        /// <summary>
        /// Stores the value as the zone's current volume before raising the join, so step commands
        /// build on what was last shown.
        /// </summary>
        private void updateVolumeFb(int zone, int value)
        {
            zoneVolume[zone] = value; //--update the current volume values
            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.VOLUME, Convert.ToUInt32(zone), (uint)value);
        }

        /// <summary>
        /// Stores bass on the join scale, which setBassStep reads for its next step.
        /// </summary>
        private void updateBassFb(int zone, int value)
        {
            zoneBass[zone] = value;
            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.BASS, Convert.ToUInt32(zone), (uint)value);
        }
        /// <summary>
        /// Stores treble on the join scale, which setTrebleStep reads for its next step.
        /// </summary>
        private void updateTrebleFb(int zone, int value)
        {
            zoneTreble[zone] = value;
            AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.TREBLE, Convert.ToUInt32(zone), (uint)value);
        }
        #endregion

#region public setter functions
        /// <summary>
        /// Builds type, device zone and on or off. On M4800, join zones 9 and 10 are sent as device
        /// zones 5 and 6, so setPower(9, 1, "Z") sends Z5on. The zone check runs on the join zone
        /// after the command is built. Feedback waits for the device's on or off reply.
        /// </summary>
        public void setPower(int zone, int state, string type)
        {
            string cmd = "";
            DBG.i("setPower - zone: " + zone + " state: " + state + " Type: " + type);
            
            if (model == (int)Models.M4800)
            {
                switch (zone)
                {
                    case 9:
                        cmd = type + 5.ToString() + getCmdState(state);
                        break;
                    case 10:
                        cmd = type + 6.ToString() + getCmdState(state);
                        break;
                    default:
                        cmd = type + zone.ToString() + getCmdState(state);
                        break;
                }
            }
            else
            {
                cmd = type + zone.ToString() + getCmdState(state);
            }
            if (validZoneForModel(zone))
                sendToQueue(cmd, "POWER" + zone.ToString());
            else
            {
                DBG.d("setPower - Zone Invalid for Model : " + zone.ToString());
            }
                
        }

        /// <summary>
        /// state is appended as given, so state 1 on zone 2 sends Z2loudness1. Zones above 8 with
        /// type Z go to the digital outputs, and the LOUDNESS_n tag matches the one the heartbeat
        /// uses.
        /// </summary>
        public void setLoudness(int zone, int state, string type)
        {
            DBG.i("setLoudness - zone: " + zone + " state: " + state + " Type: " + type);
            if (validZoneForModel(zone))
            {
                string cmd;
                string zoneType = checkedForDigitalZone(type, zone);
                cmd = zoneType + "loudness" + state;
                sendToQueue(cmd, "LOUDNESS_" + zone.ToString());
            }
            else
            {
                DBG.d("setLoudness - Zone Invalid for Model : " + zone.ToString());
            }
        }

        /// <summary>
        /// With type Z, zone 9 becomes DXOa and every zone above 9 becomes DXOb. Zones up to 8, and
        /// other types, are the type plus the number, as in GRP2.
        /// </summary>
        private string checkedForDigitalZone(string type, int num)
        {
            if ((type == "Z") && (num > 8))
            {
                return (num == 9) ? "DXOa" : "DXOb";
            }
            return (type + num.ToString());
        }

        /// <summary>
        /// Sends the absolute level, shows it at once, then opens the throttle window, so device
        /// echoes of earlier steps are held instead of moving the join back. Levels outside 0 to
        /// 100 send nothing.
        /// </summary>
        public void setVolume(int zone, int state, string type)
        {
            DBG.i("setVolume - zone: " + zone + " state: " + state + " Type: " + type);
            if (validZoneForModel(zone))
            {
                if (valueCheck(state, (int)Volumes.MAX, (int)Volumes.MIN))
                {
                    string cmd;
                    string zoneType = checkedForDigitalZone(type, zone);
                    cmd = zoneType + "setvol" + state.ToString();
                    sendToQueue(cmd, "SET_VOLUME" + zone.ToString());
                    updateVolumeFb(zone, state);
                    this._restartThrottleVolumeTimer();
                }
                else
                {
                    DBG.d("setVolume Out Of Range - zone: " + zone + " state: " + state + " Type: " + type);
                }
            }
            else
            {
                DBG.d("setVolume - Zone Invalid for Model : " + zone.ToString());
            }
        }

        /// <summary>
        /// The range check runs on the 0 to 20 join value before the offset is removed. setBass(3,
        /// 14, "Z") sends Z3setbass4 and shows 14.
        /// </summary>
        public void setBass(int zone, int state, string type)
        {
            DBG.i("setBass - zone: " + zone + " state: " + state + " Type: " + type);
            if (validZoneForModel(zone))
            {
                if (valueCheck(state, (int)Bass.MAX, (int)Bass.MIN))
                {
                    //Controller maps from 0-20 per the spec spec, need to bring back down to WelneVan equiv val
                    string cmd;
                    int ac_val = state - (int)Bass.OFFSET;
                    string zoneType = checkedForDigitalZone(type, zone);
                    cmd = zoneType + "setbass" + ac_val.ToString();
                    sendToQueue(cmd, "SET_BASS" + zone.ToString());
                    updateBassFb(zone, state);
                    this._restartThrottleBassTimer();
                }
                else
                {
                    DBG.d("setBass Out Of Range - zone: " + zone + " state: " + state + " Type: " + type);
                }
            }
            else
            {
                DBG.d("setBass - Zone Invalid for Model : " + zone.ToString());
            }
        }

        /// <summary>
        /// Same conversion as setBass: a value of 5 is sent as settreble-5.
        /// </summary>
        public void setTreble(int zone, int state, string type)
        {
            DBG.i("setTreble - zone: " + zone + " state: " + state + " Type: " + type);
            if (validZoneForModel(zone))
            {
                if (valueCheck(state, (int)Treble.MAX, (int)Treble.MIN))
                {
                    string cmd;
                    int ac_val = state - (int)Treble.OFFSET;
                    string zoneType = checkedForDigitalZone(type, zone);
                    cmd = zoneType + "settreble" + ac_val.ToString();
                    sendToQueue(cmd, "SET_TREBLE" + zone.ToString());
                    updateTrebleFb(zone, state);
                    this._restartThrottleTrebleTimer();
                }
                else
                {
                    DBG.d("setBass Out Of Range - zone: " + zone + " state: " + state + " Type: " + type);
                }
            }
            else
            {
                DBG.d("setTreble - Zone Invalid for Model : " + zone.ToString());
            }
        }

        /// <summary>
        /// Only 1 mutes; any other value unmutes. No feedback is set here: zoneMute and the join
        /// change when the device replies mute or unmute.
        /// </summary>
        public void setMute(int zone, int mute, string type)
        {
            DBG.i("setMute - zone: " + zone + " state: " + mute + " Type: " + type);
            string cmd;
            string muteCmd = (mute==1)? "mute" : "unmute";
            if (validZoneForModel(zone))
            {
                string zoneType = checkedForDigitalZone(type, zone);
                cmd = zoneType + muteCmd;
                sendToQueue(cmd, "SET_MUTE" + zone.ToString());
            }
            else
            {
                DBG.d("setMute - Zone Invalid for Model : " + zone.ToString());
            }
        }


        /// <summary>
        /// Toggles against the last reported mute state, so a toggle sent before any reply, while
        /// zoneMute is still 0, mutes.
        /// </summary>
        public void setMuteToggle(int zone, string type)
        {
            int state = (zoneMute[zone] == 1) ? 0 : 1;
            setMute(zone, state, type);
        }

        /// <summary>
        /// For type Z, the stored level moves by 2 through setVolume and clamps to 100 or 0 when a
        /// full step would pass the limit: 99 up sends 100, and 1 down sends 0. Other types send a
        /// relative GRP vol+ or vol- command and keep no local level. state 1 is up and anything
        /// else is down.
        /// </summary>
        public void setVolumeStep(int zone, short state, string type)
        {
            DBG.i("setVolumeStep - zone: " + zone + " state: " + state + " Type: " + type);
            string cmd;
            string direction = (state == 1) ? "UP" : "DOWN";
            if (type == "Z")
            {

                if (valueCheck(direction, zoneVolume[zone], (int)Volumes.MAX, (int)Volumes.MIN, (int)Volumes.INCREMENT))
                {
                    if (direction == "UP")
                    {
                        var vol_val = zoneVolume[zone] + (int)Volumes.INCREMENT;
                        this.setVolume(zone, vol_val, type);
                    }
                    else
                    {
                        var vol_val = zoneVolume[zone] - (int)Volumes.INCREMENT;
                        this.setVolume(zone, vol_val, type);
                    }

                }
                else
                {
                    if (direction == "UP")
                    {
                        this.setVolume(zone, (int)Volumes.MAX, type);
                    }
                    else
                    {
                        this.setVolume(zone, (int)Volumes.MIN, type);
                    }
                }
            }
            else
            {
                if (state == 1)
                {
                    cmd = "GRP" + zone.ToString() + "vol+";
                }
                else
                {
                    cmd = "GRP" + zone.ToString() + "vol-";
                }
                if (validZoneForModel(zone))
                    sendToQueue(cmd, "GRP_VOLUME");
                else
                {
                    DBG.d("setVolumeStep - Zone Invalid for Model : " + zone.ToString());
                }
            }
        }

        /// <summary>
        /// Same step logic on the 0 to 20 bass scale, with steps of 1: 20 up resends 20. Group
        /// steps send GRPnbass+ or GRPnbass-.
        /// </summary>
        public void setBassStep(int zone, short state, string type)
        {
            DBG.i("setBassStep - zone: " + zone + " state: " + state + " Type: " + type);
            string cmd;
            string direction = (state == 1) ? "UP" : "DOWN";
            if (type == "Z")
            {

                if (valueCheck(direction, zoneBass[zone], (int)Bass.MAX, (int)Bass.MIN, (int)Bass.INCREMENT))
                {
                    if (direction == "UP")
                    {
                        var vol_val = zoneBass[zone] + (int)Bass.INCREMENT;
                        this.setBass(zone, vol_val, type);
                    }
                    else
                    {
                        var vol_val = zoneBass[zone] - (int)Bass.INCREMENT;
                        this.setBass(zone, vol_val, type);
                    }

                }
                else
                {
                    if (direction == "UP")
                    {
                        this.setBass(zone, (int)Bass.MAX, type);
                    }
                    else
                    {
                        this.setBass(zone, (int)Bass.MIN, type);
                    }
                }
            }
            else
            {
                if (state == 1)
                {
                    cmd = "GRP" + zone.ToString() + "bass+";
                }
                else
                {
                    cmd = "GRP" + zone.ToString() + "bass-";
                }
                if (validZoneForModel(zone))
                    sendToQueue(cmd, "GRP_BASS");
                else
                {
                    DBG.d("setGrpBase - Zone Invalid for Model : " + zone.ToString());
                }
            }
        }

        /// <summary>
        /// Same step logic on the 0 to 20 treble scale, with steps of 1. Group steps send
        /// GRPntreble+ or GRPntreble-.
        /// </summary>
        public void setTrebleStep(int zone, short state, string type)
        {
            DBG.i("setTrebleStep - zone: " + zone + " state: " + state + " Type: " + type);
            string cmd;
            if (type == "Z")
            {
                string direction = (state == 1) ? "UP" : "DOWN";
                if (valueCheck(direction, zoneTreble[zone], (int)Treble.MAX, (int)Treble.MIN, (int)Treble.INCREMENT))
                {
                    if (direction == "UP")
                    {
                        var vol_val = zoneTreble[zone] + (int)Treble.INCREMENT;
                        this.setTreble(zone, vol_val, type);
                    }
                    else
                    {
                        var vol_val = zoneTreble[zone] - (int)Treble.INCREMENT;
                        this.setTreble(zone, vol_val, type);
                    }

                }
                else
                {
                    if (direction == "UP")
                    {
                        this.setTreble(zone, (int)Treble.MAX, type);
                    }
                    else
                    {
                        this.setTreble(zone, (int)Treble.MIN, type);
                    }
                }
            }
            else
            {
                if (state == 1)
                {
                    cmd = "GRP" + zone.ToString() + "treble+";
                }
                else
                {
                    cmd = "GRP" + zone.ToString() + "treble-";
                }
                if (validZoneForModel(zone))
                    sendToQueue(cmd, "GRP_TREBLE");
                else
                {
                    DBG.d("setTrebleStep - Zone Invalid for Model : " + zone.ToString());
                }
            }
        }

        /// <summary>
        /// Produces zone names when input is false and source names when it is true. D4600 and
        /// D2800 use type plus zone for zones and name only sources 13 to 15. M4800 and M6400 give
        /// 9 to 12 the DXO or DX names, and otherwise use type plus number for zones or MX plus
        /// number for sources. Anything unmatched returns an empty string.
        /// </summary>
        private string getSwitchId(int zone, string type, bool input)
        {
            switch (model)
            {
                case (int)Models.D4600:
                case (int)Models.D2800:
                    //What type are we requesting?
                    if (input)
                    { //it's an input

                        switch (zone)
                        {
                            case (int)Inputs.BUS_A:
                                return "DXa";
                            case (int)Inputs.BUS_B:
                                return "DXb";
                            case (int)Inputs.LOCAL:
                                return "LX";
                        }
                    }
                    else
                    {
                        return type + zone;
                    }
                    break;
                case (int)Models.M4800:
                case (int)Models.M6400:
                    switch (zone)
                    {
                        case 9:
                            return (!input) ? "DXOa" : "DXa";
                        case 10:
                            return (!input) ? "DXOb" : "DXb";
                        case 11:
                            return (!input) ? "DXOc" : "DXc";
                        case 12:
                            return (!input) ? "DXOd" : "DXd";
                        default:
                            return (!input) ? type + zone : "MX" + zone;
                    }

                default:
                    break;
            }
            return "";
        }

        /// <summary>
        /// The names are built before validation, and an invalid zone or source only logs. On
        /// M6400, setSource(3, 10, "Z") sends Z3sourceDXb; on D4600, setSource(2, 13, "Z") sends
        /// Z2sourceDXa.
        /// </summary>
        public void setSource(int zone, int source, string type)
        {
            string cmd;
            string zoneName = getSwitchId(zone, type, false);
            string sourceName = getSwitchId(source, type, true);

            if (validZoneForModel(zone)&& validSourceForModel(source))
            {
                cmd = zoneName + "source" + sourceName;
                sendToQueue(cmd, "ZONE_SWITCH" + zone.ToString());
            }
            else
            {
                DBG.d(string.Format("setSource - zone: {0}, zoneGroup[zone]: {1}, ", zone, zoneGroup[zone]));
            }
        }

        /// <summary>
        /// Works as a toggle. If the zone already reports this group and force is 0, the zone is
        /// sent incGRP0; otherwise it is sent incGRPn with the requested group, so zone 2 in group
        /// 3 with setGroup(2, 3, 0) sends Z2incGRP0. zoneGroup is not changed here; it follows the
        /// device's grp reply through updateGroup.
        /// </summary>
        public void setGroup(int zone, short group, int force)
        {
            string cmd = "Z" + zone.ToString() + "incGRP" + group.ToString();
            if (validZoneGroupForModel(zone))
            {
                if ( (zoneGroup[zone] == group) && force == 0)
                {
                    cmd = "Z" + zone.ToString() + "incGRP" + (0).ToString();
                }
                else
                {
                    cmd = "Z" + zone.ToString() + "incGRP" + group.ToString();
                }
                sendToQueue(cmd, "DIRECT_SEND");
            }
            else
            {
                DBG.d(string.Format("setGroup - Zone Invalid : {0}, for Model : {1}", zone, model));
            }
                
        }

        
                
#endregion
        /// <summary>
        /// Update the conection status to the remote server
        /// </summary>
        /// <param name="connStatus">Current status as a string - eg CONNECTED/DISCONNECTED</param>
        /// <param name="connState">The Connect state as a ushort</param>        
        private void SendConnStatus(SimplSharpString connStatus, ushort connState)
        {
            // Both callbacks are null-checked, so a connection change before the wrapper registers
            // them is dropped rather than throwing.
            if (StrOutCallbackFn != null)
            {
                StrOutCallbackFn((uint)SerialJoin.CONNECTION_STATUS, connStatus.ToString());
            }
            if (DigitalOutCallbackFn != null)
            {
                DigitalOutCallbackFn((uint)DigitalJoin.CONNECTED, connState);
            }
        }
    }
}
