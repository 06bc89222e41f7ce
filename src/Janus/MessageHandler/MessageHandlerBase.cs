using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IDebug = Janus.Debug.Debug;
using Janus.Timer;
using Janus.Utils;

namespace Janus.MessageHandler
{
    /// <summary>The base handler for all messages sent across the network
    /// <para>Handles message queuing, ping timing, etc. It will try to send any messages in the queue indefinitely until either a timeout expires or the connection is closed. If the connection closes then any messages in the queue will be retained and will be sent once connection is re-established. It is up to the user to explicitly close the connection if they no longer wish to send the messages in the queue.</para>
    /// <para>This class only performs the generic functions but its functionality can be extended by deriving from this class.</para>
    /// </summary>
    public abstract class MessageHandlerBase : System.IDisposable
    {
        #region type declarations

        /// <summary>The signature of the delegate that is called when the connection state changes.</summary>
        /// <param name="newState">The new connection state.</param>
        /// <param name="oldState">The old connection state.</param>
        public delegate void ConnectStateChangedEventHandler(int newState, int oldState);

        #endregion
        #region constants
        /// <summary>Indicates that there is no connection.</summary>
        public const int NOT_CONNECTED = 0;
        /// <summary>Indicates that the connection is being established.</summary>
        public const int CREATING_CONNECTION = 1;
        /// <summary>Indicates that a connection has been established.</summary>
        public const int CONNECTED = 2;
        /// <summary>If a message handler derives connection states from this class, they should start enumeration from this value.</summary>
        public const int FIRST_DERIVED_CONNECTION_STATE = 3;
        /// <summary>Indicates that the connection is fully operational (i.e. login has been successful).</summary>
        public const int OPERATIONAL = short.MaxValue;
        /// <summary>If the retry count is set to this then the message is sent without expecting a response. On timeout the next message is sent.</summary>
        public const int EXPECT_NO_RESPONSE = -2;
        #endregion
        #region fields

        private MessageHandlerBase.ConnectStateChangedEventHandler _onConnectStateChangedEvent = null;
        private bool disposed = false;

        /// <summary>How many times to retry a message before giving up.</summary>
        protected int CONNECTION_RETRY = 0;
        /// <summary>How long to wait for a message response before giving up and tearing down the connection.</summary>
        protected int CONNECTION_TIMEOUT = 30 * 1000;
        /// <summary>How long to wait between sending messages.</summary>
        protected int DELAY_BETWEEN_MESSAGES = 0;
        /// <summary>How often to send a ping message (set to 0 to prevent sending).</summary>
        protected int PING_TIME_PERIOD = 30 * 1000;
        /// <summary>How long to wait after establishing a connection before sending data (set to 0 to ignore).</summary>
        protected int DEFERRED_CONNECT_TIME = 3 * 1000;
        /// <summary>Tells the handler how to interpret the byte data it receives. The default is UTF8.</summary>
        protected Encoding ENCODING = Encoding.UTF8;
        protected Encoding BYTE_ENCODING = Encoding.GetEncoding(28591);
        private AsyncTimer _deferredConnectTimer = new AsyncTimer("DeferredConnectTimer");
        private AsyncTimer _delayBetweenMessagesTimer = null;
        /// <summary>The list of messages to send (ordered by priority).
        /// <para>Use _messagesLock to lock when accessing this list.</para>
        /// </summary>
        protected internal List<MessageItem> _lstMessages = new List<MessageItem>();
        /// <summary>The lock to use when accessing the message list.
        /// <para>NOTE: Do not forget to unlock it immediately after the critical section has completed.</para>
        /// </summary>
        protected internal Sync _messagesLock = new Sync();
        /// <summary>The message that is currently being sent (can be either a message from the start of the queue or a ping message).</summary>
        protected internal MessageItem _currentMessage = null;
        /// <summary>The list of messages to resend if the connection drops (ordered by priority).</summary>
        protected internal List<MessageItem> _lstRetry = new List<MessageItem>();
        private AsyncTimer _queueTimer = new AsyncTimer("QueueTimeOut");
        private AsyncTimer _pingTimer = new AsyncTimer("PingTimer");
        private AsyncTimer _connectingFailedTimer = null;

        private bool _commsOpen = false;
        private int _connectState = NOT_CONNECTED;
        #endregion
        #region constructor

        /// <summary>Create a new message handler.</summary>
        protected MessageHandlerBase()
        {
            DBG.d("Created message handler");
            // Initialize can be called again later; it only reassigns the same timer callbacks.
            Initialize();
        }
        #endregion
        #region interface

        /// <summary>Use to determine whether the comms have been opened.</summary>
        protected bool CommsOpen
        {
            get { return _commsOpen; }
        }
        /// <summary>Use to determine the connection state. This will be one of the connection constants or a user defined value.</summary>
        protected int ConnectState
        {
            get { return _connectState; }
        }
        /// <summary>Initialise the queueing of messages and indicate whether the connection should be established.
        /// <para>This does not actually create any connection but if comms aren't open then no actions will take place on the connection.</para>
        /// <para>If a connection attempt is made (when a message is queued) then it will be kept open until such time that the comms are closed (i.e. user intervention).</para>
        /// </summary>
        /// <remarks>
        /// Setup the message handler by deciding whether comms should force connections to be established. This function should be called before trying to send messages.
        /// </remarks>
        public void Initialize()
        {
            DBG.d("message handler Initialize");
            _deferredConnectTimer.Callback = new TimerCallback(deferredConnect);
            _queueTimer.Callback = new TimerCallback(queueTimeOut);
            _pingTimer.Callback = new TimerCallback(_onSendHeartbeat);
        }

        /// <summary>Allow connections to be made and start the connection for pinging purposes.
        /// <para>The connection to the network is not actually established at this point. The connection will not actually be opened until such time that messages to be sent are queued.</para>
        /// <remarks>This could be called at program startup, before any communication since the handler would try to queue ping messages.</remarks>
        /// </summary>
        public void OpenComms()
        {
            DBG.d("openComms() " + _connectState);
            _commsOpen = true;

            // A connection attempt starts here at once when none exists; in any other state only
            // the flag changes.
            if (_connectState == NOT_CONNECTED)
            {
                Connect();
            }
        }

        /// <summary>Disable the sending of pings and cleanly close any connection that has been established.
        /// <para>Calling this function may result in any messages in the queue being discarded without being sent!</para>
        /// <remarks>This should only be called when the network communication needs to shutdown (i.e. when not required any more).</remarks>
        /// </summary>
        public void CloseComms()
        {
            DBG.d("closing connection");
            if (_commsOpen)
            {
                _commsOpen = false;
                try
                {
                    _messagesLock.Lock();
                    _lstMessages.Clear();
                }
                finally
                {
                    _messagesLock.Unlock();
                }
                // Emptied before Disconnect so nothing is requeued: with _currentMessage null,
                // Disconnect skips the requeue step.
                _lstRetry.Clear();
                _currentMessage = null;
                DBG.v("Disconnect false 1");
                Disconnect(false);
                // Raises the change event even if Disconnect already set NOT_CONNECTED, or the
                // state was NOT_CONNECTED to begin with.
                SetConnectState(NOT_CONNECTED);
            }
        }

        /// <summary>Override this to reestablish communication if it is lost.</summary>
        protected virtual void Reconnect()
        {
            if (_commsOpen)
            {
                DBG.v("Disconnect false 2");
                // Passing false keeps the retry list, so unconfirmed messages are requeued before
                // connecting again.
                Disconnect(false);
                Connect();
            }
        }
        #region message queueing
        /// <summary>
        /// Replaces earlier queued blocks that share a tag. Removal starts at a BLOCKSTART or
        /// SINGLE with the tag and runs until that block's BLOCKEND or SINGLE. An entry with a
        /// different tag, or one already emptied, ends the run. Entries are emptied by setting
        /// Message to null rather than removed, so list positions stay put and SendNextMessage
        /// skips them.
        /// </summary>
        void RemoveTaggedBlocks(string tag)
        {
            bool remove = false;
            try
            {
                _messagesLock.Lock();
                foreach (MessageItem item in _lstMessages)
                {
                    if (item.Message != null && item.Tag == tag)
                    {
                        remove = remove || item.TagBlock == BlockTagsType.BLOCKSTART || item.TagBlock == BlockTagsType.SINGLE;
                        if (remove)
                        {
                            DBG.d("Queue:removeTaggedBlocks(), removing: { value=" + item.Message.ToString() + ", blockState=" + item.TagBlock.ToString() + " }");
                            item.Message = null;
                        }
                        remove = remove && (item.TagBlock != BlockTagsType.BLOCKEND && item.TagBlock != BlockTagsType.SINGLE);
                    }
                    else remove = false;
                }
            }
            finally { _messagesLock.Unlock(); }
        }
        /// <summary>Add a sequence of related messages to the immediate queue (i.e. a command sequence).</summary>
        /// <param name="msgItems">The list of messages to prepend to the queue.</param>
        /// <param name="blockTag">A tag used to identify this block so that it can be replaced later on.</param>
        /// <exception>None.</exception>
        public void AddMessageSequence(MessageItem[] msgItems, string blockTag)
        {
            if (blockTag != null)
            {
                int numMessages = msgItems.Length;
                for (int i = 0; i < msgItems.Length; i++)
                {
                    msgItems[i].Tag = blockTag;
                    // Tags the array in place: first BLOCKSTART, last BLOCKEND, the rest INBLOCK.
                    // A one-element array gets BLOCKSTART only, never BLOCKEND. With a null
                    // blockTag the items keep their own tags and block states.
                    if (i == 0) msgItems[i].TagBlock = BlockTagsType.BLOCKSTART;
                    else
                        if (i == (msgItems.Length - 1)) msgItems[i].TagBlock = BlockTagsType.BLOCKEND;
                        else
                            msgItems[i].TagBlock = BlockTagsType.INBLOCK;
                }
            }
            try
            {
                DBG.v("Locking queue to add message sequence");
                // Holding the lock over the whole loop keeps other threads from adding between the
                // sequence's messages. AddMessage and RemoveTaggedBlocks lock again inside, so
                // Sync must let the thread that holds it lock it again.
                _messagesLock.Lock();
                foreach (MessageItem item in msgItems)
                {
                    AddMessage(item);
                }
            }
            finally
            {
                _messagesLock.Unlock();
                DBG.v("Unlocked queue after adding message sequence");
            }
        }

        /// <summary>Add a message to the queue to send over the network.</summary>
        /// <param name="msgItm">The message item to place in the queue.</param>
        public void AddMessage(MessageItem msgItm)
        {
            if (msgItm == null || msgItm.Message == null)
            {
                DBG.w("AddMessage called with null item!");
                return;
            }
            if (msgItm.Tag != null)
            {
                // Only the first message of a sequence, or a stand-alone tagged message, clears
                // older blocks with the same tag. Doing it for INBLOCK or BLOCKEND items would
                // empty the BLOCKSTART of the sequence being added. The in-flight message and the
                // retry list are not touched.
                if ((msgItm.TagBlock == BlockTagsType.BLOCKSTART) || (msgItm.TagBlock == BlockTagsType.NONE))
                {
                    DBG.d("Adding: " + msgItm.Message.ToString() + " and removing all previous with tag: " + msgItm.Tag.ToString());
                    RemoveTaggedBlocks(msgItm.Tag);
                }
            }
            // Set after the removal above, so a later message with this tag will find and replace
            // this one as a SINGLE.
            if (msgItm.TagBlock == BlockTagsType.NONE) msgItm.TagBlock = BlockTagsType.SINGLE;

            try
            {
                DBG.v("Locking queue to add message");
                _messagesLock.Lock();

                // Insert the item before the first item found with lesser priority.
                MessageItem msg = (MessageItem)msgItm.Clone();
                int prio = msg.Priority;
                int i;
                // Scans back from the tail past every item of lower priority, so higher Priority
                // values sit nearer the front and equal priorities stay first in, first out.
                // Example: priorities [5, 3, 3, 1] plus a new 3 gives i = 3 and [5, 3, 3, new 3,
                // 1].
                for (i = _lstMessages.Count; i > 0 && prio > _lstMessages.ElementAt(i - 1).Priority; i--) ;
                msg.markAsQueued();
                _lstMessages.Insert(i, msg);
                DBG.d("Message added to queue [" + msgItm.Tag + "] at " + i + " of " + _lstMessages.Count + ": " + _safeMsg(msg.Message));
            }
            finally
            {
                _messagesLock.Unlock();
                DBG.v("Unlocked queue after add message");
            }
            
            DBG.d("_connectState  " + _connectState + "   _commsOpen " + _commsOpen);

            // If the front of the queue has waited more than 120 by getQueueAge() (the log reports
            // this as 2 minutes) while a response is still awaited, the wait is abandoned so the
            // send below can go ahead.
            if (_currentMessage != null && _lstMessages.Count > 0 && _lstMessages.First().getQueueAge() > 120)
            {
                DBG.w("Queue has been blocked for 2 minutes. Cancelling wait for response to [" + _currentMessage.Tag + "]: " + _safeMsg(_currentMessage.Message));
                _currentMessage = null;
            }
            try
            {
                _messagesLock.Lock();     // Against a handler that sends on connecting: only one message goes out
                // Sends straight away only when operational and nothing awaits a response;
                // otherwise the message waits in the queue. The return skips Connect, which acts
                // only from NOT_CONNECTED.
                if (_connectState == MessageHandlerBase.OPERATIONAL && _currentMessage == null)
                {
                    SendNextMessage();
                    return;
                }
            }
            finally
            {
                _messagesLock.Unlock();
            }
            // Queuing a message is what starts a connection attempt while comms are open; Connect
            // does nothing unless the state is NOT_CONNECTED.
            if (_commsOpen) Connect();

        }
        #endregion
        #endregion
        #region implementation
        /// <summary>The event handler for when the connection state changes.</summary>
        public event ConnectStateChangedEventHandler onConnectStateChanged
        {
            add { _onConnectStateChangedEvent += value; }
            remove { _onConnectStateChangedEvent -= value; }
        }
        #region responses from derived class
        /// <summary>The derived class tells us when it's connected.</summary>
        protected virtual void OnConnected()
        {
            // Listeners see CONNECTED from OnConnectionStatusChanged and then OPERATIONAL here.
            // Queued messages are not sent from here; only AddMessage or a derived class calling
            // SendNextMessage starts the queue.
            SetConnectState(MessageHandlerBase.OPERATIONAL);

            // A PING_TIME_PERIOD of 0 disables pinging.
            if (PING_TIME_PERIOD > 0)
            {
                _pingTimer.Stop();
                _pingTimer.CreateTimer(PING_TIME_PERIOD);
            }
        }
        /// <summary>The derived class tells us when the network connection drops, is there a delay needed.</summary>
        protected virtual void OnDisconnected(out bool keepDisconnected, out int reconnectTime)
        {
            keepDisconnected = false;
            reconnectTime = 0;
        }
        /// <summary>The derived class tells us that we need to send a heartbeat message.</summary>
        protected virtual void OnSendHeartbeat()
        {
            // With no override, a due ping sends nothing and only rearms the timer.
            HeartbeatReceived();
        }
        /// <summary>The derived class tells us that we should send the message now.</summary>
        protected virtual void OnSendMessageNow(MessageItem msg)
        {
            SendToNetwork(msg);
        }
        /// <summary>The inheriting class should implement this to actually send a message to the network.</summary>
        /// <param name="msg">The message to send.</param>
        protected abstract void SendToNetwork(MessageItem msg);
        /// <summary>When the derived class actually sends a message to the network it calls this so that we can manage the retry queue, etc.</summary>
        /// <param name="msg">The message to send now.</param>
        protected void SendImmediateMessage(MessageItem msg)
        {
            DBG.d("Sending [" + msg.Tag + "]: " + _safeMsg(msg.Message));
            if (_currentMessage != null)
            {
                // The retry list holds the messages of the block in flight. It is emptied only
                // once the previous message ended a block (BLOCKEND) or was a SINGLE, so a
                // reconnect resends an unfinished block from its first message rather than from
                // the middle.
                if ((_currentMessage.TagBlock == BlockTagsType.BLOCKEND) || (_currentMessage.TagBlock == BlockTagsType.SINGLE))
                    _lstRetry.Clear();
            }
            _lstRetry.Add((MessageItem)(msg.Clone()));
            _currentMessage = msg;
            OnSendMessageNow(msg);
        }
        /// <summary>The derived class tells us about the change in connection state so that it can be reported to the user of our class.</summary>
        /// <param name="connectState">The new connection state.</param>
        protected void SetConnectState(int connectState)
        {
            // The event fires on every call, including when the state does not change; handlers
            // get the new state first.
            int oldConnectState = _connectState;
            _connectState = connectState;
            if (_onConnectStateChangedEvent != null)
                _onConnectStateChangedEvent(connectState, oldConnectState);
        }
        /// <summary>The derived class tells us when it receives a heartbeat message specificly.
        /// <para>The derived class is expected to handle the necessary communication, here we reset the ping timer.</para>
        /// </summary>
        protected void HeartbeatReceived()
        {
            DBG.d("heartbeatReceived");
            // Any heartbeat pushes the next ping a full PING_TIME_PERIOD away; with a period of 0
            // the timer stays stopped.
            _pingTimer.Stop();
            if (PING_TIME_PERIOD > 0)
            {
                _pingTimer.CreateTimer(PING_TIME_PERIOD);
            }
        }
        /// <summary>The derived class tells us when a message is received from the network as an immediate rsponse to the message that it requested
        /// <para>The derived class is expected to handle the network data aggregation, here we will stop the network timeout.</para>
        /// </summary>
        protected void NetworkResponseReceived()
        {
            stopQueueTimer();
        }
        #endregion
        #region communications control
        private void Connect()
        {
            DBG.d("Connect() " + _connectState);
            if (_connectState == NOT_CONNECTED)
            {
                DBG.d("_connect()");
                // A fresh connection starts with nothing awaiting a response, so AddMessage can
                // send once the state is OPERATIONAL.
                _currentMessage = null;
                SetConnectState(CREATING_CONNECTION);
                // _connect() may report success before returning, through
                // OnConnectionStatusChanged(true). The state is then CONNECTED or higher, and no
                // failure timer is started.
                _connect();

                // Start timer to check it worked...
                if (CONNECTION_TIMEOUT > 0 && (_connectState < CONNECTED))
                {
                    // Stops a timer left from an earlier attempt so it cannot fail this one.
                    if (_connectingFailedTimer != null)
                    {
                        _connectingFailedTimer.Stop();
                    }
                    AsyncTimer connectingFailedTimer = new AsyncTimer("ConnectingFailedTimer");     // A connection made meanwhile clears the field
                    connectingFailedTimer.Callback = new TimerCallback(OnConnectingFailedCallback);
                    _connectingFailedTimer = connectingFailedTimer;
                    connectingFailedTimer.Start(CONNECTION_TIMEOUT);
                }
            }
        }
        /// <summary>Timer callback: for checking if comms have failed to open after a connection attempt was made.</summary>
        /// <param name="timer">The timer that fired - unused.</param>
        private void OnConnectingFailedCallback(AsyncTimer timer)
        {
            DBG.v("Check if failed to connect");
            _connectingFailedTimer = null;
            // Acts only if still CREATING_CONNECTION, so a connect or disconnect in the meantime
            // makes this a no-op. After tearing down, reporting the disconnect schedules the
            // deferred reconnect when comms are open.
            if (_connectState == CREATING_CONNECTION)
            {
                DBG.i("Failed to connect after trying for " + CONNECTION_TIMEOUT + "ms.  Disconnecting");
                Disconnect(false);
                OnConnectionStatusChanged(false);
            }
        }

        /// <summary>WARNING: DO NOT CALL THIS FUNCTION DIRECTLY FROM DERIVED CLASSES, USE stopComms() INSTEAD!
        /// <para>The derived class calls this when it wants to disconnect. This function forces derived class to disconnect by calling (overloading) _disconnect()</para>
        /// </summary>
        /// <param name="discardRetryQueue">true - discard the messages in the retry queue. Flase - add the messages from the retry queue into the waiting queue.</param>
        protected virtual void Disconnect(bool discardRetryQueue)
        {
            DBG.d("Disconnect()");
            // Has no effect when already NOT_CONNECTED, so a second call does nothing.
            if (_connectState > NOT_CONNECTED)
            {
                // Only an operational link with a message in flight has unconfirmed messages to
                // requeue. With discardRetryQueue set, the retry list is just emptied.
                if (_connectState == MessageHandlerBase.OPERATIONAL && _currentMessage != null)
                {
                    int next = 0;     // Unconfirmed messages go back ahead of the queue's equal and lesser priorities, in order
                    while (_lstRetry.Count > 0)
                    {
                        MessageItem meta = _lstRetry.First();
                        DBG.v(() => { return "Meta: " + _safeMsg(meta.Message); });
                        _lstRetry.RemoveAt(0);
                        if (!discardRetryQueue)
                        {
                            try
                            {
                                _messagesLock.Lock();
                                meta.markAsQueued();
                                // next only moves forward and the test is strict, so retried items
                                // land ahead of equal priorities and keep their retry order.
                                // Example: queue [5, 2] with retries A(3), B(3) becomes [5, A, B,
                                // 2].
                                for (; next < _lstMessages.Count && _lstMessages[next].Priority > meta.Priority; next++) ;
                                _lstMessages.Insert(next++, meta);
                            }
                            finally
                            {
                                _messagesLock.Unlock();
                            }
                        }
                    }
                }
                // Call derived class to do actual disconnect...
                DBG.d("comms disconnect");
                _disconnect();
                SetConnectState(NOT_CONNECTED);

                // Now derived class has done what it needs to let me do the same...
                bool keepDisconnected;
                int reconnectTime;
                // The outputs are ignored here; only OnConnectionStatusChanged(false) uses them to
                // schedule a reconnect.
                OnDisconnected(out keepDisconnected, out reconnectTime);
                // Every timer tied to the old link is stopped. The pacing timer is also cleared,
                // so SendNextMessage is not blocked after reconnecting.
                stopQueueTimer();
                _deferredConnectTimer.Stop();
                _pingTimer.Stop();
                if (_delayBetweenMessagesTimer != null)
                {
                    _delayBetweenMessagesTimer.Stop();
                    _delayBetweenMessagesTimer = null;
                }
                // With the retry list kept, _currentMessage stays set until Connect clears it.
                if (discardRetryQueue)
                {
                    _currentMessage = null;
                }
            }
        }
        /// <summary>The inheriting class should implement this to actually make the connection.</summary>
        protected abstract void _connect();
        /// <summary>The inheriting class should provide an interface to this function that does not expect parameters.</summary>
        protected abstract void _disconnect();
        /// <summary>The inheriting class should call this on any change in connection state (i.e. connect / disconnect).</summary>
        /// <param name="connected">True if connected, false otherwise.</param>
        protected virtual void OnConnectionStatusChanged(bool connected)
        {
            DBG.d("OnConnectionStatusChanged(" + connected + ")");
            if (connected)
            {
                SetConnectState(CONNECTED);
                if (_connectingFailedTimer != null)
                {
                    _connectingFailedTimer.Stop();
                    _connectingFailedTimer = null;
                }
                _deferredConnectTimer.Stop(); // Safe to stop: deferredConnect() call can 
                // be stopped here if not already fired.

                OnConnected(); // Communications are up and running.
            }
            else
            {
                bool keepDisconnected;
                int reconnectTime;
                OnDisconnected(out keepDisconnected, out reconnectTime);

                SetConnectState(NOT_CONNECTED);

                DBG.d("defer connect? _commsOpen " + _commsOpen + " keepDisconnected " + keepDisconnected);
                if (_commsOpen && !keepDisconnected)
                { // Only connect on disconnect if CommsOpen - Could have requested disconnect
                    // A reconnect delay of 0 or less from the derived class falls back to
                    // DEFERRED_CONNECT_TIME.
                    reconnectTime = (reconnectTime > 0) ? reconnectTime : DEFERRED_CONNECT_TIME;
                    _deferredConnectTimer.Start(reconnectTime);
                }
            }
        }
        /// <summary>Timer callback: try to connect to the network again.</summary>
        /// <param name="from">The timer that fired - never used.</param>
        private void deferredConnect(AsyncTimer from)
        {
            DBG.d("DeferredConnect timeout");
            _deferredConnectTimer.Stop();
            Connect();
        }
        /// <summary>Timer callback: the ping interval has expired, send a ping message now.</summary>
        /// <param name="firedBy">The timer that fired - never used.</param>
        private void _onSendHeartbeat(AsyncTimer firedBy)
        {
            // The timer is rearmed only by HeartbeatReceived or OnConnected.
            DBG.d("_onSendHeartbeat() called");
            _pingTimer.Stop(); // Only one-shot pings
            OnSendHeartbeat();
        }
        #endregion
        #region sending messages
        /// <summary>Start the delay between consequtive messages being sent.
        /// <para>Used by the derived class when it needs to control off flow of commands otherwise overwhelming device.</para>
        /// </summary>
        /// <returns>True if a delay was actually queued false otherwise.</returns>
        protected internal bool DelayNextMessage()
        {
            bool delayed = (DELAY_BETWEEN_MESSAGES > 0);
            if (delayed)
            {
                // A new delay replaces any running one, so the wait always counts from the latest
                // call.
                if (_delayBetweenMessagesTimer != null)
                {
                    _delayBetweenMessagesTimer.Stop();
                    _delayBetweenMessagesTimer = null;
                }
                _delayBetweenMessagesTimer = new AsyncTimer("DelayBetweenMessagesTimer");
                _delayBetweenMessagesTimer.Callback = new TimerCallback(delayBetweenMessagesTimeOut);
                _delayBetweenMessagesTimer.CreateTimer(DELAY_BETWEEN_MESSAGES);
            }
            return delayed;
        }

        /// <summary>Send the next message in our queue (provided connected otherwise will reconnect to the network).
        /// <para>This will try to remove the next message from either our own retry queue or the external message queue.</para>
        /// <para>If it detects that we are connected it will start the queue timer and send the message once it is removed from the queue. The derived class's sendToNetwork() function is then called.</para>
        /// </summary>
        protected internal void SendNextMessage()
        {
            SendNextMessage(false);
        }
        protected internal void SendNextMessage(bool immediatePoll)
        {
            // While a pacing delay runs, no message is sent; delayBetweenMessagesTimeOut calls
            // back here when it ends.
            if (_delayBetweenMessagesTimer != null)
            {
                DBG.d("SendNextMessage() - delaying between Messages");
                return;
            }

            DBG.d("SendNextMsg()");
            DBG.d("Number in QUEUE " + _lstMessages.Count);
            // An empty queue ends the exchange: nothing is in flight, nothing is kept for
            // resending, and the derived class gets the chance to queue a poll.
            if (_lstMessages.Count == 0)
            {
                DBG.d("No more messages to send");
                _currentMessage = null;
                _lstRetry.Clear();
                stopQueueTimer();
                SendNextPoll(immediatePoll);
                return;
            }
            MessageItem msg = new MessageItem();
            try
            {
                DBG.v("Locking queue to remove message");
                _messagesLock.Lock();
                // Skips entries emptied by RemoveTaggedBlocks. If every remaining entry was empty,
                // msg has no Message and the call below reaches the empty-queue branch, which
                // polls.
                while (msg.Message == null && _lstMessages.Count > 0)
                {
                    msg = _lstMessages.First();
                    _lstMessages.RemoveAt(0);
                }
            }
            finally
            {
                _messagesLock.Unlock();
                DBG.v("Unlocked queue, removed message (" + _lstMessages.Count + " remaining) [" + msg.Tag + "]: " + _safeMsg(msg.Message));
            }
            if (msg.Message == null)
            {
                SendNextMessage();
                return;
            }
            SendImmediateMessage(msg);
        }
        /// <summary>The derived class should overwrite this in order to add its own ping messages to the queue.</summary>
        protected virtual void SendNextPoll()
        {
        }
        protected virtual void SendNextPoll(bool immediatePoll)
        {
            SendNextPoll();
        }

        /// <summary>Timer callback: the delay between messages has expired, send the next message now.</summary>
        /// <param name="firedBy">The timer that fired - never used.</param>
        private void delayBetweenMessagesTimeOut(AsyncTimer firedBy)
        {
            DBG.d("_delayBetweenMessagesTimeOut()");
            if (_delayBetweenMessagesTimer != null)
            {
                _delayBetweenMessagesTimer.Stop();
                _delayBetweenMessagesTimer = null;
            }
            SendNextMessage();
        }
        /// <summary>Start the timer for how long to wait for a message sent via the derived class's sendToNetwork() function
        /// <para>This is not used by the default message handler but it can be used by a derived class if it needs to.</para>
        /// </summary>
        protected internal void StartQueueTimer(int timeout, int retry)
        {
            stopQueueTimer();
            // -1 selects the handler defaults. A timeout of 0 or less becomes 1 ms, so the timer
            // still fires almost at once and queueTimeOut moves the queue on.
            timeout = (timeout == -1) ? CONNECTION_TIMEOUT : timeout;
            retry = (retry == -1) ? CONNECTION_RETRY : retry;

            if (timeout > 0)
            {
                DBG.d("_startQueueTimer  " + timeout);
            }
            else
            {
                timeout = 1;
                DBG.d("_startQueueTimer - to pace ");
            }
            if (_currentMessage != null)
            {
                // This is the count queueTimeOut decrements. Nothing is stored when no message is
                // in flight.
                _currentMessage.Retries = retry;
                DBG.d("_startQueueTimer retry num = " + retry);
            }
            _queueTimer.Stop();
            _queueTimer.CreateTimer(timeout);
        }
        private void queueTimeOut(AsyncTimer firedBy)
        {
            DBG.d("_queueTimeOut timer timeout  " + _currentMessage);
            if (_currentMessage != null)
            {
                // Example: Retries 2 gives two resends, and a third timeout reconnects. Retries 0
                // falls through to Reconnect, which requeues the retry list.
                if (_currentMessage.Retries > 0)
                {
                    _currentMessage.Retries = _currentMessage.Retries - 1;
                    DBG.d("retry (" + _currentMessage.Retries + ") " + _currentMessage);
                    OnSendMessageNow(_currentMessage);
                    return;
                }
                else
                {
                    stopQueueTimer();
                    // EXPECT_NO_RESPONSE drops the in-flight message and moves on. Other negative
                    // counts also move on but leave _currentMessage set, so SendImmediateMessage
                    // still sees it when deciding whether to empty the retry list.
                    if (_currentMessage.Retries == EXPECT_NO_RESPONSE)
                    {
                        _currentMessage = null;
                        SendNextMessage();
                        return;
                    }
                    if (_currentMessage.Retries < 0)
                    {
                        SendNextMessage();
                        return;
                    }
                }
                Reconnect();
                return;
            }
            else
            {
                // A timeout with nothing in flight also resets the link.
                Reconnect();
            }
        }

        private void stopQueueTimer()
        {
            DBG.d("Stopping queue timer");
            _queueTimer.Stop();
        }
        #endregion
        #region dispose
        /// <summary>Public implementation of Dispose pattern callable by consumers. </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion

        #region debug

        /// <summary>The debug class to use for controlling the debug output.</summary>
        protected static readonly IDebug DBG = new IDebug(typeof(MessageHandlerBase).FullName);

        protected string _safeMsg(object msg)
        {
            if (msg == null)
                return "";

            string tst;
            if (msg.GetType() == typeof(byte[]))
            {
                byte[] bytmsg = (byte[])msg;
                try
                {
                    // Encoding.UTF8 replaces invalid bytes instead of throwing, so the hex form
                    // appears only when ENCODING is set to one that throws on bad input.
                    tst = ENCODING.GetString(bytmsg, 0, bytmsg.Length);
                }
                catch (Exception)
                {
                    tst = Janus.Debug.Debug.hexify(bytmsg); // binary, so output hex string to view in debug.
                }
            }
            else tst = msg.ToString();
            return DBG.SafeString(tst);
        }
        #endregion

        #region destructor
        /// <summary>Protected virtual dispose method.</summary>
        /// <remarks>
        /// Stops and disposes all timers owned by the handler.
        /// </remarks>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                if (_deferredConnectTimer != null)
                {
                    _deferredConnectTimer.Stop();
                    _deferredConnectTimer.Dispose();
                }
                if (_delayBetweenMessagesTimer != null)
                {
                    _delayBetweenMessagesTimer.Stop();
                    _delayBetweenMessagesTimer.Dispose();
                }
                if (_pingTimer != null)
                {
                    _pingTimer.Stop();
                    _pingTimer.Dispose();
                }
                if (_queueTimer != null)
                {
                    _queueTimer.Stop();
                    _queueTimer.Dispose();
                }
                if (_connectingFailedTimer != null)
                {
                    _connectingFailedTimer.Stop();
                    _connectingFailedTimer.Dispose();
                }

                // Note disposing has been done.
                disposed = true;
            }
        }
        #endregion
    }
}
