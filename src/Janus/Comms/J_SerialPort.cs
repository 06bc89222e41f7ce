/*
 * Bridges a SIMPL serial signal to the Janus comms interface. Incoming strings arrive through
 * SimplRxSerialMessage, are turned into bytes with Comms.BYTE_ENCODING and go to both DataRX and
 * onReceivedFromNetwork subscribers. SendData turns bytes back into a string and hands it to
 * SerialTxDelegate, which must be set before any send or the message is dropped and an error
 * logged. Connect and Disconnect open nothing; they only report true or false to
 * onConnectionStatusChanged, and IsConnected reports true in every state.
 */
using System;
using System.Text;
using Crestron.SimplSharp;
using Janus;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
    class J_SerialPort : CommsInterface
    {
        // Delegate
        public delegate void J_SerialPortRXEventHandler(J_SerialPort j_Socket, byte[] theData);

        // Events    
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        private event J_SerialPortRXEventHandler _DataRX;

        /// <summary>
        /// Subscribing and unsubscribing are serialized through J_SerialPortRXEventHandler_Lock,
        /// and the unlock sits in finally so a throwing handler change cannot leave the lock held.
        /// </summary>
        public event J_SerialPortRXEventHandler DataRX
        {
            add
            {
                try
                {
                    J_SerialPortRXEventHandler_Lock.Lock();
                    _DataRX += value;
                }
                finally
                {
                    J_SerialPortRXEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_SerialPortRXEventHandler_Lock.Lock();
                    _DataRX -= value;
                }
                finally
                {
                    J_SerialPortRXEventHandler_Lock.Unlock();
                }
            }
        }


        private Sync J_SerialPortRXEventHandler_Lock = new Sync();

        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(J_SerialPort).FullName);

        public J_SerialPort()
        {

        }
        public void SimplRxSerialMessage(SimplSharpString msg)
        {
            this.dataReceived(msg.ToString());
        }

        private void dataReceived(string rx)
        {
            // Each listener gets its own byte array from a separate GetBytes call on the same
            // string, so one subscriber changing its array does not alter what the other receives.
            if (null != _DataRX)
            {
                var val = Comms.BYTE_ENCODING.GetBytes(rx);
                _DataRX(this, val);
            }
            if (onReceivedFromNetwork != null)
            {
                var val = Comms.BYTE_ENCODING.GetBytes(rx);
                onReceivedFromNetwork(val);
            }
        }
        public void SendData(byte[] msg)
        {
            DBG.d("Serial send: " + msg.Length);
            if (SerialTxDelegate != null)
            {
                SerialTxDelegate(Comms.BYTE_ENCODING.GetString(msg, 0, msg.Length));
            }
            else
            {
                DBG.e("Please call SetSerialTxDelegate before sending serial message");
            }
        }

        public StringParamDelegate SerialTxDelegate { get; set; }

        public bool IsConnected
        {
            get { return true; }
        }

        public void Connect()
        {
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(true);
            }
        }

        public void Disconnect()
        {
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(false);
            }
        }
    }
}
