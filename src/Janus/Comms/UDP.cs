/*
 * Implements the Socket transport on top of a Crestron UDPServer. ConnectTo creates and enables a
 * server for the host and port, starts an asynchronous receive, and reports CONNECTED at once.
 * Each non-empty datagram is copied out of the incoming buffer and raised through DataRX, and then
 * a new receive is requested. Sends report their byte count through DataTX, either directly or
 * from the send callback. Disconnect disables the server but keeps the object, and a later
 * ConnectTo disposes it and builds a new one.
 */
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;

namespace Janus.Comms
{
    internal sealed class UDP : Socket
    {
        // A more detailed Debugging logger
        static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(UDP).FullName);

        private UDPServer _client;

        public UDP()
        {
        }

        /// <summary>
        /// Disconnect runs first, so DISCONNECTED is raised before the server object is released.
        /// </summary>
        public void Dispose()
        {
            Disconnect();

            if (_client != null)
            {
                _client.Dispose();
            }
        }

        public bool IsConnected
        {
            get { return _client != null && _client.ServerStatus == SocketStatus.SOCKET_STATUS_CONNECTED; }
        }

        public int Port
        {
            get { return _client == null ? 0 : _client.PortNumber; }
        }

        public string RemoteAddress
        {
            get { return _client == null ? "0.0.0.0" : _client.AddressToAcceptConnectionFrom; }
        }

        public string LocalAddress
        {
            get { return _client == null ? "0.0.0.0" : _client.IPAddressLastMessageReceivedFrom; }
        }

        void SetLocalEndPoint()
        {
       
        }

        public override void ConnectTo(string host, int port, int bufferSize)
        {
            DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

            if (_client != null)
            {
                _client.Dispose();
            }
            // Any previous server is disposed just above before this replacement is created, so
            // each instance holds one live server object at a time.
            _client = new UDPServer(host, port, bufferSize);
            _client.EnableUDPServer();
            _client.ReceiveDataAsync(_onCrestronSocketReceive);

            // Raise as a connection
            Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
        }

        public override void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void Disconnect()
        {
            DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);
   
            // DISCONNECTED is raised even when no server was ever created.
            if (_client != null)
            {
                _client.DisableUDPServer();
            }
            
            // Raise as a disconnect
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
        }

        /// <summary>
        /// Send a buffer synchronously
        /// </summary>
        /// <param name="theData"></param>
        public override void SendData(byte[] theData)
        {
            // Success reports the full array length to DataTX, and any other result reports zero.
            // Example: a 40-byte array sent with SOCKET_OK raises DataTX with 40.
            int numBytesSent = 0;

            SocketErrorCodes result = _client.SendData(theData, theData.Length);
            if (result == SocketErrorCodes.SOCKET_OK)
            {
                numBytesSent = theData.Length;
            }
            else
            {
                DBG.e("UDP Error: " + result);
            }

            DBG.d("Synchronous sent " + numBytesSent + " bytes");

            // Report length of bytes sent
            Raise_TX(this, numBytesSent);
        }

        /// <summary>
        /// Send a buffer asynchronously
        /// </summary>
        /// <param name="theData"></param>
        public override void SendDataASync(byte[] theData)
        {
            var isSuccess = true;

            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");

            SocketErrorCodes result = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            // SOCKET_NOT_CONNECTED is not counted as a failure, so nothing is raised for it here.
            // On SOCKET_OK, the byte count arrives later through _onCrestronSocketSend.
            if (result != SocketErrorCodes.SOCKET_OK && SocketErrorCodes.SOCKET_NOT_CONNECTED != result)
            {
                isSuccess = false;
                DBG.w("Asynchronous send failed " + result);
            }

            if (!isSuccess)
            {
                DBG.w("Asynchronous send failed");
                // Report the failure as zero bytes transmitted
                Raise_TX(this, 0);
            }
        }

        /// <summary>
        /// Only the first numberOfBytesReceived bytes of the server's incoming buffer are copied
        /// into a new array before handlers see them. A callback with zero bytes requests no
        /// further receive, so receiving stops until the next ConnectTo.
        /// </summary>
        private void _onCrestronSocketReceive(UDPServer myUDPClient, int numberOfBytesReceived)
        {
            // Data received from the server
            if (numberOfBytesReceived > 0)
            {
                // Get the received data
                byte[] theReceivedBytes = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

                // Raise as a RX event
                Raise_RX(this, theReceivedBytes);

                myUDPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        private void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent)
        {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");

            // Report length of bytes transmitted
            Raise_TX(this, numberOfBytesSent);
        }

        /// <summary>
        /// When connected, this shows the last sender address, the accepted address and the port.
        /// </summary>
        public override string ToString()
        {
            return IsConnected ? LocalAddress + " is connected to " + RemoteAddress + ":" + Port : "Not Connected";
        }
    }
}
