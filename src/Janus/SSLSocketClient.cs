/*
 * Wraps a Crestron SecureTCPClient as a socket. ConnectTo creates or reuses the client, and the
 * client's status callback turns Crestron socket states into J_SocketStatus events. On any state
 * other than connected or waiting, that callback disposes the client so the next Connect builds a
 * new one. Once connected, a receive loop rearms itself after every read and passes each chunk to
 * Raise_RX and onReceivedFromNetwork. Initialise only stores the endpoint that Connect falls back
 * on when no client exists.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;
using System.Runtime.CompilerServices;


namespace Janus.Comms
{
	internal class SSLSocketClient : Socket, SocketClient, CommsInterface
	{
		private static readonly Debug.Debug DBG = new Debug.Debug(typeof(SSLSocketClient).FullName);

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		/// <summary>
		/// Null until the first ConnectTo, and set back to null whenever the status callback
		/// disposes it, so every member that reads it checks for null first.
		/// </summary>
		private SecureTCPClient _client;

		private string _host;
		private int _port;
		private int _bufferSize;

		public SSLSocketClient()
		{		
		}

		public void Initialise(string host, int port, int bufferSize)
		{	
			this._host = host;
			this._port = port;
			this._bufferSize = bufferSize;
		}

		public bool IsConnected
		{
			get
			{				
				// True only while a client exists and Crestron reports it connected; a waiting
				// client counts as not connected.
				return this._client != null && SocketStatus.SOCKET_STATUS_CONNECTED == this._client.ClientStatus;
			}
		}

		public int Port
		{
			get
			{				
				if (this._client != null)
				{
					return this._client.PortNumber;
				}
				else
				{
					return 0;
				}
			}
		}

		public string RemoteAddress
		{
			get
			{				
				if (this._client != null)
				{
					return this._client.AddressClientConnectedTo;
				}
				else
				{
					return "0.0.0.0";
				}
			}
		}

		public string LocalAddress
		{
			get
			{
				return "1.2.3.4";				
			}
		}

		/**
		 * Connect to the last place we tried to connect.
		 **/
		public void Connect()
		{
			// When connecting for the first time these will be set up in the connectTo command below
			if (this._client != null)
			{
				// Reconnects the existing client to its own endpoint; the outcome arrives through
				// _onCrestronSocketChange rather than this callback.
				this._client.ConnectToServerAsync(dummy =>
				{
					// Do nothing here
				}
				);
			}
			else
			{
				// With no client, the host, port and buffer size stored by Initialise are used.
				ConnectTo(this._host, this._port, this._bufferSize); // Will have worked once before I hope
			}
		}

		public override void ConnectTo(string host, int port, int bufferSize)
		{
			DBG.d("SSL Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			// A client is tied to one endpoint and one buffer size, so a change in any of the
			// three replaces it; for example, the same host and port with a new buffer size still
			// disposes the old client.
			if (this._client != null && (host != this._client.AddressClientConnectedTo || port != this._client.PortNumber || bufferSize != this._client.IncomingDataBuffer.Length))
			{
				this._client.Dispose();     // A new endpoint or buffer needs a new client
				this._client = null;
			}

			if (this._client == null)
			{        
				this._client = new SecureTCPClient(host, port, bufferSize);
				// Subscribe before connecting so that the first status change is not missed.
				this._client.SocketStatusChange += new SecureTCPClientSocketStatusChangeEventHandler(_onCrestronSocketChange);

				// Try to disconnect first in case already connected
				this._client.DisconnectFromServer();
				this._client.ConnectToServerAsync(dummy =>
				{
					// Do nothing here
				}
				);
			}
			else
			{
				// Try to disconnect first in case already connected
				this._client.DisconnectFromServer();
				// If the disconnect made _onCrestronSocketChange dispose this client, _client is
				// now null and the recursive call takes the create-new-client path.
				if (this._client == null)
				{
					ConnectTo(host, port, bufferSize);     // It was connected, so it is disposed now: connect a new one
					return;
				}
				this._client.ConnectToServerAsync(dummy =>
				{
					// Do nothing here
				}
				);
			}
		}

		public override void ConnectTo(string host, int port)
		{
			// Uses the buffer size from the Socket base.
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}


		public override void Disconnect()
		{
			DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);

			if (this._client != null)
			{
				this._client.DisconnectFromServer();
			}
			// Not caught by Crestron Status Change as no longer have Socket?
			Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
			// Disconnect reports disconnection to both event paths whether or not a client
			// existed.
			if (this.onConnectionStatusChanged != null)
			{
				this.onConnectionStatusChanged(false);
			}
		}

		public override void SendData(byte[] theData)
		{
			int bytesSent = 0;
			DBG.d("Attempting synchronous send of " + theData.Length + " bytes");
			// Sends synchronously and counts success as the whole array sent; any error code is
			// reported as zero bytes.
			SocketErrorCodes result = this._client.SendData(theData, theData.Length);
			if (result == SocketErrorCodes.SOCKET_OK)
			{
				bytesSent = theData.Length;
			}
			else
			{
				DBG.w(String.Format("Synchronous send error {0}", result));
			}
			DBG.d("Synchronous sent " + bytesSent + " bytes");
			Raise_TX(this, bytesSent);
		}

		public override void SendDataASync(byte[] theData)
		{
			bool queued = true;
			DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
			// Success is reported later by _onCrestronSocketSend; only a failure to queue is
			// reported here, as a TX of zero bytes.
			SocketErrorCodes result = this._client.SendDataAsync(theData, theData.Length, this._onCrestronSocketSend);
			if (result != SocketErrorCodes.SOCKET_OK)
			{
				queued = false;
			}
			if (!queued)
			{
				DBG.d("Asynchronous send failed");
				Raise_TX(this, 0);
			}
		}

		private void _onCrestronSocketChange(SecureTCPClient myTCPClient, SocketStatus clientSocketStatus)
		{
			J_SocketStatus status;
			bool connected = false;
			DBG.d("_onCrestronSocketChange() - " + clientSocketStatus);
			switch (clientSocketStatus)
			{
				case SocketStatus.SOCKET_STATUS_CONNECTED:
					status = J_SocketStatus.CONNECTED;
					connected = true;
					break;
				case SocketStatus.SOCKET_STATUS_WAITING:
					status = J_SocketStatus.CONNECTING;
					break;
				default:
					status = J_SocketStatus.DISCONNECTED;
					// The disposed client is the one passed in, so a stale client is also
					// disposed, but _client is cleared only when it is the current one.
					myTCPClient.Dispose();
					if (myTCPClient == this._client)
					{
						this._client = null;     // Disposed: the next Connect makes a new one
					}
					break;
			}
			Raise_SocketStatusChange(this, status);
			if (this.onConnectionStatusChanged != null)
			{
				this.onConnectionStatusChanged(connected);
			}
			// Reading starts only after listeners have heard of the connection.
			if (J_SocketStatus.CONNECTED == status)
			{
				this._client.ReceiveDataAsync(this._onCrestronSocketReceive);
			}
		}

		private void _onCrestronSocketReceive(SecureTCPClient myTCPClient, int numberOfBytesReceived)
		{
			if (numberOfBytesReceived > 0)
			{
				DBG.d("_onCrestronSocketReceive() - " + numberOfBytesReceived);
				// Only the first numberOfBytesReceived bytes of the shared buffer are copied, so a
				// later read cannot overwrite data already handed on.
				byte[] dataReceived = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray<byte>();

				try
				{
					Raise_RX(this, dataReceived);
					if (this.onReceivedFromNetwork != null)
					{
						this.onReceivedFromNetwork(dataReceived);
					}
				}
				catch (Exception ex)
				{
					DBG.e("Raise ex: " + ex.ToString());
				}
				// Rearms the read after each non-empty chunk, even if a handler threw; a
				// zero-length read ends the loop.
				myTCPClient.ReceiveDataAsync(this._onCrestronSocketReceive);
			}
			// Coming here could mean the connection has been dropped
		}

		private void _onCrestronSocketSend(SecureTCPClient myTCPClient, int numberOfBytesSent)
		{
			DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
			// Reports the count the asynchronous send completed with.
			Raise_TX(this, numberOfBytesSent);
		}

		public override string ToString()
		{
			if (true == this.IsConnected)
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
