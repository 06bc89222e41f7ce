/*
 * Provides the shared event plumbing for socket transports. Subclasses implement connecting,
 * disconnecting and sending, and report status changes, received bytes and sent byte counts
 * through the protected Raise_ methods. Each of the three events has its own backing delegate and
 * its own Sync lock. That lock is taken when handlers are added or removed and also while they are
 * invoked. This serializes subscription changes and raises on the same event, while leaving the
 * other two events independent.
 */
using Crestron.SimplSharp;
using Janus;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
    abstract class Socket
    {
        // Constants 
        public const int DEFAULT_BUFFERSIZE = 32000;


        // Enumerations 
        public enum J_SocketStatus
        {
            /// <summary>
            /// These are the states passed to SocketStatusChange; UDP reports only CONNECTED and
            /// DISCONNECTED.
            /// </summary>
            DISCONNECTED,
            CONNECTING,
            CONNECTED,
        }

        // Delegates 
        public delegate void J_SocketStatusChangeEventHandler(Socket j_Socket, J_SocketStatus status);
        public delegate void J_SocketRXEventHandler(Socket j_Socket, byte[] theData);
        /// <summary>
        /// numOfBytes is zero when UDP reports a failed send.
        /// </summary>
        public delegate void J_SocketTXEventHandler(Socket j_Socket, int numOfBytes);

        // Events    
        private event J_SocketStatusChangeEventHandler _SocketStatusChange;
        public event J_SocketStatusChangeEventHandler SocketStatusChange
        {
            add
            {
                try
                {
                    J_SocketStatusChangeEventHandler_Lock.Lock();
                    _SocketStatusChange += value;
                }
                finally
                {
                    J_SocketStatusChangeEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_SocketStatusChangeEventHandler_Lock.Lock();
                    _SocketStatusChange -= value;
                }
                finally
                {
                    J_SocketStatusChangeEventHandler_Lock.Unlock();
                }
            }
        }

        /// <summary>
        /// Handlers run on the caller's thread while the lock is held, so a slow handler delays
        /// subscribe, unsubscribe and raise calls on this event. If a handler throws, finally still
        /// releases the lock and the exception propagates to the caller.
        /// </summary>
        protected void Raise_SocketStatusChange( Socket j_Socket, J_SocketStatus status )
        {
            try 
            { 
                J_SocketStatusChangeEventHandler_Lock.Lock();
                if (null != _SocketStatusChange)
                {
                    _SocketStatusChange(j_Socket, status);
                }
            }
            finally
            {
                J_SocketStatusChangeEventHandler_Lock.Unlock();
            }
        }

        private event J_SocketRXEventHandler _DataRX;
        public event J_SocketRXEventHandler DataRX
        {
            add
            {
                try
                {
                    J_SocketRXEventHandler_Lock.Lock();
                    _DataRX += value;
                }
                finally
                {
                    J_SocketRXEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_SocketRXEventHandler_Lock.Lock();
                    _DataRX -= value;
                }
                finally
                {
                    J_SocketRXEventHandler_Lock.Unlock();
                }
            }
        }

        /// <summary>
        /// Uses the same locking as the status event. Every handler receives the same array
        /// instance, so one handler's changes to it are visible to the next.
        /// </summary>
        protected void Raise_RX( Socket j_Socket, byte[] theData )
        {
            try
            {
                J_SocketRXEventHandler_Lock.Lock();
                if (null != _DataRX)
                {
                    _DataRX(j_Socket, theData);
                }
            }
            finally 
            {
                J_SocketRXEventHandler_Lock.Unlock();
            }
          
        }

        private event J_SocketTXEventHandler _DataTX;
        public event J_SocketTXEventHandler DataTX
        {
            add
            {
                try
                {
                    J_SocketTXEventHandler_Lock.Lock();
                    _DataTX += value;
                }
                finally
                {
                    J_SocketTXEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_SocketTXEventHandler_Lock.Lock();
                    _DataTX -= value;
                }
                finally
                {
                    J_SocketTXEventHandler_Lock.Unlock();
                }
            }
        }

        protected void Raise_TX(Socket j_Socket, int numOfBytes)
        {
            try 
            { 
                J_SocketTXEventHandler_Lock.Lock();

                if (null != _DataTX)
                {
                    _DataTX(j_Socket, numOfBytes);
                }
            }
            finally 
            {
                J_SocketTXEventHandler_Lock.Unlock();
            }
             
        }



        /// <summary>
        /// Field initializers create these locks before any constructor body runs, so the add and
        /// remove accessors can use them from the first subscription.
        /// </summary>
        private Sync J_SocketStatusChangeEventHandler_Lock = new Sync();
        private Sync J_SocketRXEventHandler_Lock = new Sync();
        private Sync J_SocketTXEventHandler_Lock = new Sync();

        /// <summary>
        /// These are the transport operations each subclass supplies; UDP's two-argument ConnectTo
        /// passes DEFAULT_BUFFERSIZE as the buffer size.
        /// </summary>
        public abstract void ConnectTo( string host, int port, int bufferSize );
        public abstract void ConnectTo( string host, int port );
        public abstract void Disconnect();
        public abstract void SendData(byte[] theData);
        public abstract void SendDataASync(byte[] theData);
        


        protected Socket()
        {

        }
    }

}
