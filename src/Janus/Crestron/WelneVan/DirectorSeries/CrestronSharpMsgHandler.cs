/*
 * Sends queued messages to the parent AV switcher through the base message handler and turns each
 * reply into calls to a subclass's _dataHandler, one per CRLF-terminated line, tagged with the
 * last sent message's tag. A reply holding a blank line and more than 32 characters is instead
 * passed whole to the parent's parseSystemStat. The base ping is switched off; when the queue
 * empties, a poll timer is armed and on expiry asks the parent to send its heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Janus.MessageHandler;
using Janus.Timer;
using IDebug = Janus.Debug.Debug;

namespace Janus.Crestron.WelneVan.DirectorSeries
{
    abstract class CrestronSharpMsgHandler : Janus.MessageHandler.MessageHandler
    {

        protected static readonly IDebug DBG = new IDebug(typeof(CrestronSharpMsgHandler).FullName);

        private AVSwitcher _parent;

        public AsyncTimer _pollTimer = null;
        public int PollTime = 60 * 1000;  // Default poll interval in milliseconds

        public CrestronSharpMsgHandler(AVSwitcher parent)
        {
            this._parent = parent;

            // Zero keeps the base OnConnected from starting its ping timer, leaving polling to
            // SendNextPoll.
            this.PING_TIME_PERIOD = 0;
            ENCODING = BYTE_ENCODING;
        }
        protected abstract void _dataHandler(String msg, String tag);

        internal void SendMessage(MessageItem messageItem)
        {
            this.AddMessage(messageItem);
        }

        protected override void OnConnected()
        {
            try
            {
                _messagesLock.Lock();     // AddMessage decides under this lock too: one of us sends the first message
                base.OnConnected();
                if (_currentMessage == null)
                {
                    SendNextMessage();     // Messages queued while connecting go out now
                }
            }
            finally
            {
                _messagesLock.Unlock();
            }
        }

        /// <summary>
        /// The base calls this when the queue is empty; stopping the old timer first keeps one poll
        /// pending. A PollTime of zero or less builds the timer but never starts it, so no poll
        /// fires.
        /// </summary>
        protected override void SendNextPoll()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
            }
            _pollTimer = new AsyncTimer("Poll");
            _pollTimer.Callback = new TimerCallback(PollTimeOut);
            if (PollTime > 0)
            {
                _pollTimer.CreateTimer(PollTime);
            }
        }

        private void PollTimeOut(AsyncTimer firedBy)
        {
            DBG.i("_pollTimeOut()");
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer = null;
            }
            _parent.MessageSendHeartbeat();
        }

        void printChars(string name, string toPrint)
        {
            foreach (char c in toPrint)
            {
                DBG.v(name + "::" + Convert.ToInt32(c).ToString("x"));
            }
        }

        /// <summary>
        /// Returns null only for an empty buffer; otherwise it returns "", so the base replaces the
        /// buffer with "", calls again, gets null, and sends its next message. Any text after the
        /// last CRLF is dropped too.
        /// </summary>
        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            string txMsg = lastSent.Message.ToString();
            more = false;
            async = false;
            

            if (inputBuffer == null || inputBuffer.Length == 0) return null;

            // This path returns before NetworkResponseReceived, so the queue timer keeps running.
            if (inputBuffer.IndexOf("xx") != -1)
            {
                DBG.e("OnHandleInput Command Error :: " + inputBuffer);
                inputBuffer = "";
                return inputBuffer;
            }

            // Only the first copy of the sent text is removed.
            int echoStart = inputBuffer.IndexOf(txMsg);
            if (echoStart != -1) inputBuffer = inputBuffer.Remove(echoStart, txMsg.Length);	// Remove the echo data from input buffer
            
            int sysStatusStart = inputBuffer.IndexOf("\r\n\r\n");
            
            // Everything up to and including the first blank line is dropped, and the rest goes to
            // the parent as one block.
            if (sysStatusStart != -1 && inputBuffer.Length > 32)
            {
                inputBuffer = inputBuffer.Remove(0, sysStatusStart + 4);
                _parent.parseSystemStat(inputBuffer);
            }
            else
            {
                // Caps the loop at ten lines per call: with twelve lines, the last two are
                // discarded.
                int protect = 0;
                while (inputBuffer.IndexOf("\r\n") != -1)
                {
                    int breakPoint = inputBuffer.IndexOf("\r\n");
                    string processMsg = inputBuffer.Substring(0, breakPoint);					// Extract next command
                    _dataHandler(processMsg, lastSent.Tag);
                    inputBuffer = inputBuffer.Remove(0, breakPoint + 2);						// Remove the command from input buffer

                    protect++;
                    if (protect >= 10)
                    {
                        inputBuffer = "";
                        DBG.e("OnHandleInput :: While Excape running");
                        break;
                    }

                }
            }

            NetworkResponseReceived();
            
            return "";
        }
        
        

    }
}
