/*
 * Wraps a Crestron TCPClient as a Janus socket client. Initialise stores the endpoint, and Connect
 * or ConnectTo creates or reuses the TCPClient and starts an asynchronous connect. The client's
 * status callbacks are mapped to J_SocketStatus, de-duplicated in _setStatus, and reported both
 * through the base Raise_SocketStatusChange and as a connected flag on onConnectionStatusChanged.
 * Once a connection is reported, an asynchronous receive loop copies each chunk out of the
 * client's buffer and raises it through Raise_RX and onReceivedFromNetwork. Sends report their
 * byte count through Raise_TX.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Janus;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
    sealed class TCPSocketClient : Socket, SocketClient
    {
        // Events    
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(TCPSocketClient).FullName);
        
        TCPClient _client;
        string _host;
        int _port;
        int _bufferSize;
        /// <summary>
        /// Last status passed to _setStatus, used to suppress repeated reports of the same state.
        /// </summary>
        J_SocketStatus _lastStatus;
       

        public TCPSocketClient()
        {
        }

        /// <summary>
        /// Only stores the endpoint and buffer size; nothing is opened until Connect is called.
        /// </summary>
        public void Initialise(string host, int port, int bufferSize)
        {
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
        }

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
            get { return ((_client != null) && (_client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)); }
        }

        public int Port
        {
            get
            {
                if (_client != null)
                {
                    return _client.PortNumber;
                }
                return 0;
            }
        }

        public string RemoteAddress
        {
            get
            {
                if (_client != null)
                {
                    return _client.AddressClientConnectedTo;
                }
                return "0.0.0.0";
            }
        }

        public string LocalAddress
        {
            get
            {
                return "1.2.3.4";
            }
        }



        /// <summary>
        /// With no client yet, ConnectTo builds one from the values given to Initialise; otherwise
        /// the existing client reconnects to the endpoint it was created with.
        /// </summary>
        public void Connect()
        {
            if (_client == null)
            {
                ConnectTo(_host, _port, _bufferSize);
            }
            else
            {
                _client.ConnectToServerAsync(myTCPClient => { });
            }
        }

        public override void ConnectTo(string host, int port, int bufferSize )
        {
            DBG.d("TCP Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
            // An existing client is kept only when both host and port match its current endpoint;
            // a call to the same host with another port disposes it and creates a new one.
            if(null != _client && (host != _client.AddressClientConnectedTo || port != _client.PortNumber))
            {
                _client.Dispose();     // A new endpoint needs a new client
                _client = null;
            }
            if(null == _client )
            {
                _client = new TCPClient(host, port, bufferSize);
                DBG.v(Janus.Debug.Debug.ObjectID(this) + " TCP Connect to: " + host + ":" + port + " created new client " + Janus.Debug.Debug.ObjectID(_client));
                // Status changes drive _setStatus and start the receive loop, so without this
                // handler the client would never deliver data.
                _client.SocketStatusChange += new TCPClientSocketStatusChangeEventHandler(_onCrestronSocketChange);
                // Both paths disconnect before ConnectToServerAsync, so every call starts a fresh
                // connection attempt.
                _client.DisconnectFromServer();
                _client.ConnectToServerAsync(myTCPClient => { });
            }
            else
            {
                DBG.v(Janus.Debug.Debug.ObjectID(this) + " TCP Connect to: " + host + ":" + port + " using existing client " + Janus.Debug.Debug.ObjectID(_client));
                _client.DisconnectFromServer();
                _client.ConnectToServerAsync(myTCPClient => { });
            }
        }
		
	public override void ConnectTo( string host, int port )
        {
            ConnectTo( host, port, DEFAULT_BUFFERSIZE );
        }

        public override void Disconnect()
        {
            DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);

            // With no client, or one already in SOCKET_STATUS_NO_CONNECT, the reported status is
            // left unchanged.
            var disconnected = false;

            // Now tell the client to disconnect
            if ((_client != null) && (_client.ClientStatus != SocketStatus.SOCKET_STATUS_NO_CONNECT))
            {
                DBG.v("Disconnecting from client for " + RemoteAddress + ":" + Port);

                _client.DisconnectFromServer();

                disconnected = true;
            }

            if (disconnected)
            {
                _setStatus(J_SocketStatus.DISCONNECTED);
            }
        }


        public override void SendData(byte[] theData)
        {
            int numBytesSent = 0;
            

            // Now send the data
            DBG.d("Attempting synchronous send of " + theData.Length + " bytes" );
            // The call returns an error code, not a count, so the full length is reported on
            // SOCKET_OK and zero otherwise; a 10-byte send reports 10 or 0.
            var bytesSent = _client.SendData(theData, theData.Length);
            if (bytesSent == SocketErrorCodes.SOCKET_OK)
            {
                numBytesSent = theData.Length;
            }

            DBG.d("Synchronous sent " + numBytesSent + " bytes");

            Raise_TX(this, numBytesSent);
        }

        public override void SendDataASync(byte[] theData)
        {
            bool success = true;

            // Now send the data
            DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
            // On success the count is reported later by _onCrestronSocketSend, so Raise_TX fires
            // here only when the send could not be started, and then with zero.
            var bytesSent = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            if (bytesSent != SocketErrorCodes.SOCKET_OK)
            {
                success = false;
            }

            if (!success)
            {
                DBG.d("Asynchronous send failed");
                Raise_TX(this, 0);
            }
        }


        // Events
        void _onCrestronSocketChange(TCPClient myTCPClient, SocketStatus clientSocketStatus)
        {
            DBG.d(Janus.Debug.Debug.ObjectID(this) + " _onCrestronSocketChange() - " + clientSocketStatus + " client: " + Janus.Debug.Debug.ObjectID(_client));
            J_SocketStatus janusStatus;
            // Only CONNECTED and WAITING have their own mapping; every other Crestron status,
            // including errors, counts as DISCONNECTED.
            switch (clientSocketStatus)
            {
                case SocketStatus.SOCKET_STATUS_CONNECTED:
                    janusStatus = J_SocketStatus.CONNECTED;
                    break;
                case SocketStatus.SOCKET_STATUS_WAITING:
                    janusStatus = J_SocketStatus.CONNECTING;
                    break;
                default:
                    janusStatus = J_SocketStatus.DISCONNECTED;
                    break;
            }

            _setStatus(janusStatus);
            
            // Runs even when _setStatus ignored a repeated CONNECTED, so each CONNECTED report
            // issues another ReceiveDataAsync call.
            if (J_SocketStatus.CONNECTED == janusStatus)
            {
                _client.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        void _onCrestronSocketReceive(TCPClient myTCPClient, int numberOfBytesReceived)
        {
            // A callback with zero bytes does not re-arm the receive, so reading stops until the
            // next CONNECTED status restarts it.
            if (numberOfBytesReceived > 0)
            {
                DBG.d("_onCrestronSocketReceive() - " + numberOfBytesReceived);

                // Only the received count is copied out of IncomingDataBuffer, giving subscribers
                // a right-sized array separate from the client's buffer.
                byte[] data = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

                // Handler exceptions are logged and swallowed so the receive below is still
                // re-armed.
                try
                {
                    Raise_RX(this, data);
                    if (onReceivedFromNetwork != null)
                    {
                        onReceivedFromNetwork(data);
                    }
                }
                catch (Exception e)
                {
                    DBG.e("Raise ex: " + e.ToString());
                }

                 myTCPClient.ReceiveDataAsync(_onCrestronSocketReceive);
            }
        }

        void _onCrestronSocketSend(TCPClient myTCPClient, int numberOfBytesSent)
        {
            DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }

        void _setStatus(J_SocketStatus status)
        {
            if (_lastStatus == status)
            {
                DBG.v("Ignoring already reported connection status: " + status);
                return;
            }

            DBG.d("Connection status changed from " + _lastStatus + " to " + status);

            _lastStatus = status;

            Raise_SocketStatusChange(this, status);

            // CONNECTING reaches Raise_SocketStatusChange but not the boolean event, which has
            // only connected and disconnected; WAITING then CONNECTED yields a single true.
            if (onConnectionStatusChanged != null && status != J_SocketStatus.CONNECTING)
            {
                onConnectionStatusChanged(status == J_SocketStatus.CONNECTED);
            }
        }

        public override string ToString()
        {
            if (IsConnected)
            {
                return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
            }
            else
            {
                return "Not Connected";
            }
        }
    }
}
