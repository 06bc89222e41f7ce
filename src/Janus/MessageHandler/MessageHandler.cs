using System;
using System.Linq;
using System.Text;
using Janus.Comms;
using Janus.Timer;
using IDebug = Janus.Debug.Debug;

namespace Janus.MessageHandler
{
    /// <summary>This class handles the queueing of messages that need to go to the network.
    /// <para>It will also handle the formatting of the messages, such as character spacing, etc.</para>
    /// </summary>
    public class MessageHandler : MessageHandlerBase
    {
        #region fields & types
        #region constants
        /// <summary>The debug class to use for controlling the debug output.</summary>
        protected static readonly IDebug DBG = new IDebug(typeof(MessageHandler).FullName);
        protected int SPACING_CHAR_CONNECTION_RETRY = 1;
        /// <summary>
        /// 0 disables the echo timer, because StartEchoTimer only runs when this is above 0. While
        /// it is 0, an echo that never arrives stalls the spaced send.
        /// </summary>
        protected int ECHO_CHAR_CONNECTION_TIMEOUT = 0;
        #endregion
        #region variables
        /// <summary>
        /// Holds decoded received text across receives until OnHandleInput takes a complete message
        /// out. It is cleared on each connect.
        /// </summary>
        private string _inputBuffer = "";
        private bool _hasSerialEcho = false;
        private bool _characterSpacing = false;
        private string _spacedData;
        private AsyncTimer _echoTimer;
        private int _spacedTimeout;
        private int _spacedRetry;
        private char _spacedChar;
        private CommsInterface _comms = null;
        #endregion
        #endregion
        #region constructor
        public MessageHandler(): base()
        {

        }
        #endregion
        #region interface
        /// <summary>Setup the message handler giving it a link for sending messages to the network.</summary>
        /// <param name="comms">The comms object to use for sending messages via.</param>
        public virtual void Initialize(CommsInterface comms)
        {
            DBG.d("Initialized message handler");
            // The old comms is disconnected and unhooked before replacement, so its events can no
            // longer reach this handler.
            Initialize();
            if (_comms != null)
            {
                _comms.Disconnect();
                _comms.onConnectionStatusChanged -= new ConnectionStatusChangedEventHandler(OnConnectionStatusChanged);
                _comms.onReceivedFromNetwork -= new ReceivedFromNetworkEventHandler(OnReceivedFromNetwork);
            }
            _comms = comms;
            _comms.onConnectionStatusChanged += new ConnectionStatusChangedEventHandler (OnConnectionStatusChanged);
            _comms.onReceivedFromNetwork += new ReceivedFromNetworkEventHandler(OnReceivedFromNetwork);
        }

        /// <summary>Setup the message handler with options for character spacing.</summary>
        /// <param name="comms">The comms object to use for sending messages via.</param>
        /// <param name="serialecho">If true then serial echo is on.</param>
        /// <param name="characterspacing">If true then a character spacing delay will be applied when sending data.</param>
        public void Initialize(CommsInterface comms, bool serialecho, bool characterSpacing)
        {
            Initialize(comms);
            _hasSerialEcho = serialecho;
            _characterSpacing = characterSpacing;
        }
        #endregion
        #region implementation
        #region destructor
        protected override void Dispose(bool disposing)
        {
            if (_comms != null)
            {
                _comms.onConnectionStatusChanged -= new ConnectionStatusChangedEventHandler(OnConnectionStatusChanged);
                _comms.onReceivedFromNetwork -= new ReceivedFromNetworkEventHandler(OnReceivedFromNetwork);
            }
            base.Dispose(disposing);
        }
        #endregion
        #region overridables
        /// <summary>Override this when data is received to handle special case data.</summary>
        /// <param name="inputBuffer">The contents of the input buffer.</param>
        /// <param name="lastSent">The message that the data corresponds to.</param>
        /// <returns>Null if the message was not handled, otherwise it should be the new contents of the input buffer.</returns>
        protected virtual string OnHandleSpecialCaseInput(string inputBuffer, MessageItem lastSent)
        {
            return null;
        }
        /// <summary>Override this when data is received to handle the contents of the input buffer.
        /// <para>If a complete packet is in the input buffer then it should be removed from the buffer and processed else the input buffer should just be left alone.</para>
        /// </summary>
        /// <param name="inputBuffer">The contents of the input buffer.</param>
        /// <param name="lastSent">The message that the data corresponds to.</param>
        /// <param name="more">If the result is null then should more data be expected?</param>
        /// <param name="async">If the result is null then was the data received asynchronous?</param>
        /// <returns>Null if the buffer is incomplete, otherwise it should be the new contents of the input buffer.</returns>
        protected virtual string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;
            return null;
        }
        protected virtual string OnHandleInputOnClose(string inputBuffer, MessageItem lastSent, out bool retryLastSent)
        {
            retryLastSent = false;
            return null;
        }
        #endregion
        #region comms
        protected override void SendToNetwork(MessageItem msg)
        {
            // With character spacing on, only the spaced-text branch below starts the queue timer.
            if (!msg.InhibitTimer && !_characterSpacing)
            {
                StartQueueTimer(msg.Timeout, msg.Retries);
            }
            // Byte arrays are always sent whole, never character spaced.
            if (msg.Message.GetType() == typeof(byte[]))
            {
                DBG.dbin("COMMS > ", ((byte[])(msg.Message)), "COMMS");
                _comms.SendData(((byte[])(msg.Message)));
            }
            else if (msg.Message is HTTPMsg)
            {
                DBG.d("COMMS > Use of MessageHandler for HTTP[S] is deprecated", "COMMS");
                ExtendedCommsInterface msgComms = _comms as ExtendedCommsInterface;
                // Precondition: the comms must be an ExtendedCommsInterface here, or msgComms is
                // null.
                msgComms.SendData(msg.Message);
            }
            else
            {
                // Will have ToString method...
                byte[] outputData;
                if (_characterSpacing == false)
                {
                    outputData = ENCODING.GetBytes(msg.Message.ToString().ToCharArray());
                    DBG.dbin("COMMS > ", outputData, "COMMS");
                    _comms.SendData(outputData);
                }
                else
                {
                    string msgText = msg.Message.ToString();
                    StartQueueTimer(msg.Timeout, msg.Retries);
                    StartEchoTimer();
                    // Precondition: spaced message text must be non-empty. The first character
                    // goes out now, and the rest are kept in _spacedData.
                    _spacedChar = msgText[0];
                    outputData = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
                    DBG.dbin("COMMS > ", outputData, "COMMS");
                    _comms.SendData(outputData);
                    _spacedData = msgText.Substring(1);
                    _spacedTimeout = msg.Timeout;
                    _spacedRetry = msg.Retries;
                    // With echo on, each later character is sent from OnReceivedFromNetwork once
                    // the echo arrives. For "ABC", 'A' goes now, then 'B' and 'C' follow one per
                    // echo.
                    if (!_hasSerialEcho)
                    {
                        while (_spacedData.Length > 0)
                        {
                            SendNextSpacedChar();     // No echo to wait for: each character goes out on its own, in turn
                        }
                    }
                }
            }
        }
        /// <summary>Connect the comms and call the comms' connect function.</summary>
        protected override void _connect()
        {
            // Stale partial input is dropped so it is not parsed together with data from the new
            // connection.
            _inputBuffer = "";
            _comms.Connect();
        }
        /// <summary>Call the comms' disconnect function.</summary>
        protected override void _disconnect()
        {
            // The echo timer is stopped so it cannot resend a character on a closed link.
            if (_echoTimer != null) { _echoTimer.Stop(); }
            _comms.Disconnect();
        }
        protected override void OnConnectionStatusChanged(bool connected)
        {
            if (!connected)
            {
                MessageItem lastSent = _currentMessage;
                bool retryLastSent;
                // On close, the subclass gets one last chance to parse what is left in the buffer.
                string result = OnHandleInputOnClose(_inputBuffer, lastSent, out retryLastSent);
                // Callback can fail to parse input as disconnecting while the inputbuffer data is the wrong sort
                // garbage at beginning or end, or if binary (i.e. length != strlen).
                if (result == null)
                {
                    // If the leftover cannot be parsed, the unconfirmed messages are treated as
                    // needing a resend.
                    retryLastSent = true;
                }
                else
                {
                    _inputBuffer = result;
                }
                if (_currentMessage != null)
                {
                    _currentMessage = null;
                    if (retryLastSent)
                    {
                        int next = 0;     // Unconfirmed messages go back ahead of the queue's equal and lesser priorities, in order
                        while (_lstRetry.Count > 0)
                        {
                            MessageItem meta = _lstRetry.First();
                            _lstRetry.RemoveAt(0);
                            try
                            {
                                _messagesLock.Lock();
                                meta.markAsQueued();
                                // The scan skips only strictly higher priorities. next++ keeps the
                                // retries in their own order. Queue [5,3,3] plus retries [3a,3b]
                                // gives [5,3a,3b,3,3].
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
            }
            // The base is told only after the queue is restored.
            base.OnConnectionStatusChanged(connected);
        }
        /// <summary>Called by comms when data is received from the network.</summary>
        /// <param name="rxData">The contents of the data received.</param>
        /// <remarks>
        /// This function calls _onHandleSpecialCaseInput() and _onHandleInput() for the derived classes to handle the data.
        /// </remarks>
        protected void OnReceivedFromNetwork(byte[] rxData)
        {
            // Captured before parsing, so every callback in this pass is matched against the same
            // sent message even if _currentMessage changes.
            MessageItem lastSent = _currentMessage;
            DBG.dbin("COMMS < ", rxData, "COMMS");
            _inputBuffer += ENCODING.GetString(rxData, 0, rxData.Length);
            DBG.v("OnReceivedFromNetwork " + "inputBuffer = " + _inputBuffer, "INPUT_BUFFER");
            // With echo spacing, any received data counts as the echo of the last character and
            // releases the next one.
            if (_hasSerialEcho && _characterSpacing)
            {
                StopEchoTimer();
                SendNextSpacedChar();
            }
            string result = OnHandleSpecialCaseInput(_inputBuffer, lastSent);
            if (result != null)
            {
                _inputBuffer = result;
                DBG.v("_onReceivedFromNetwork " + "special case, inputBuffer = " + _inputBuffer, "INPUT_BUFFER");
            }
            if (_inputBuffer.Length > 0)
            {
                MessageItem oldMsg = _currentMessage;
                bool alreadyHandled = false;
                bool success = true;
                result = _inputBuffer;
                // OnHandleInput is called until it returns null, so several messages arriving in
                // one receive are all taken out.
                while (result != null)
                {
                    try
                    {
                        bool more;
                        bool async;
                        result = OnHandleInput(_inputBuffer, lastSent, out more, out async);
                        if (result == null)
                        {
                            DBG.d("_onReceivedFromNetwork " + "nothing more to process (handled = " + alreadyHandled + ", moreComing = " + more + ")");
                        }
                        else
                        {
                            if ((!async) && (!alreadyHandled)) // asynch notifications can come in any time 
                            { // even when other messages are being serviced
                                // The first complete, non-async reply marks the message as
                                // answered. If more is true, the reply is still pending.
                                alreadyHandled = !more;
                            }
                            _inputBuffer = result;
                            DBG.d("_onReceivedFromNetwork " + "complete message, handled = " + alreadyHandled + " more = " + more + " async = " + async + " input len = " + ((_inputBuffer == null)?0:_inputBuffer.Length) + " inputBuffer = " + _inputBuffer);
                        }
                    }
                    catch (Exception ex)
                    {
                        DBG.e("Exception in OnReceivedFromNetwork: " + ex.ToString());
                        // The buffer is discarded so bad data is not parsed again on every
                        // receive. The queue still advances below.
                        _inputBuffer = "";
                        result = null;
                        success = false;
                    }
                }
                // The next message is sent only after a parse failure, or after a complete reply
                // when no callback has already changed the current message.
                if (!success || (alreadyHandled && (oldMsg == _currentMessage)))
                {
                    if (!DelayNextMessage())
                    {
                        SendNextMessage();
                    }
                }
            }
        }
        /// <summary>Timer callback: echo timer fired - may need to send char again.</summary>
        /// <param name="firedBy">The timer that fired - not used.</param>
        private void EchoTimeOut(AsyncTimer firedBy)
        {
            // The timer is restarted before resending, so the same character is repeated until its
            // echo arrives.
            StartEchoTimer();
            byte[] outputData = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
            _comms.SendData(outputData);
        }
        /// <summary>Start the timer for timing the echo.</summary>
        private void StartEchoTimer()
        {
            if (ECHO_CHAR_CONNECTION_TIMEOUT > 0)
            {
                // Any running echo timer is stopped before it is replaced, so two timers never
                // resend at once.
                StopEchoTimer();
                _echoTimer = new AsyncTimer("EchoTimer");
                _echoTimer.Callback = new TimerCallback(EchoTimeOut);
                _echoTimer.CreateTimer(ECHO_CHAR_CONNECTION_TIMEOUT);
            }
        }
        /// <summary>Stop the timer for timing the echo.</summary>
        private void StopEchoTimer()
        {
            if (_echoTimer != null) _echoTimer.Stop();
        }
        /// <summary>Send the next character in the echo queue.</summary>
        private void SendNextSpacedChar()
        {
            DBG.d("_sendNextSpacedChar ");
            if (_spacedData != null && _spacedData.Length > 0)
            {
                _spacedChar = _spacedData[0];
                _spacedData = _spacedData.Substring(1);
                // The last character gets no echo timer, so it is never resent.
                if (_spacedData != "")
                {
                    StartEchoTimer();
                }
                byte[] outputData = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
                _comms.SendData(outputData);
            }
        }
        #endregion
        #endregion
    }
}
