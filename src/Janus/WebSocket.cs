/*
 * Runs a WebSocket client over either the plain TCP client or the SSL client, picked on each
 * access by the SSL flag. Connecting first attaches handshake callbacks, sends an HTTP upgrade
 * request once the transport connects, and waits for a 101 response. Only then does it swap to the
 * frame callbacks and report the connection. After that, incoming bytes collect in _rxBuffer, and
 * AddDataToSecondBuffer parses complete frames. It joins fragmented messages in _secondaryBuffer,
 * answers pings and raises pongs. Outgoing data is wrapped in masked text frames. Call Initialise
 * then Connect, or ConnectTo with a path, and set SSL before connecting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
   	internal class WebSocket : Socket, CommsInterface
	{
		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(WebSocket).FullName);

		/// <summary>
		/// Both transports are created up front; TcpClient chooses between them, so changing SSL
		/// while connected sends later calls, including callback deregistration, to the other
		/// client.
		/// </summary>
		private TCPSocketClient _tcpClient;
		private SSLSocketClient _sslClient;
		private Dictionary<string, string> _customUpgradeHeaders; // Added to upgrade request
		/// <summary>
		/// _rxBuffer holds raw bytes not yet parsed, counted by _posInBuffer; _secondaryBuffer
		/// holds unmasked payloads of non-final fragments, counted by _posInSecondaryBuffer; both
		/// are allocated in ConnectTo.
		/// </summary>
		private byte[] _rxBuffer, _secondaryBuffer, _fullyParsedData;
		private int _posInBuffer, _posInSecondaryBuffer;
		/// <summary>
		/// Collects the handshake response as text until the blank line ending its headers arrives.
		/// </summary>
		private string _preNegotiatedBuffer = "";
		private string _host;
		private int _port;
		private int _bufferSize;
		private string _path = "";
		private byte[] headerBytes = new byte[36];
		private bool _ssl;

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
		private bool _prenegotiatedCallbacksRegistered;
		private bool _websocketCallbacksRegistered;

		public WebSocket()
		{
			_tcpClient = new TCPSocketClient();
			_sslClient = new SSLSocketClient();
			_customUpgradeHeaders = new Dictionary<string, string>();
		}

		public bool SSL {
			set {
				_ssl = value;
			}
			get {
				return _ssl;
			}
		}

		internal void addCustomUpgradeHeader (string key, string value)
		{
			// Dictionary.Add throws if the same header name is added twice.
			_customUpgradeHeaders.Add (key, value);
		}
			
		private SocketClient TcpClient {
			get {
				if (_ssl) {
					return _sslClient;
				} 

				return _tcpClient;
			}
		}
			
		public delegate void J_WebSocketOnPongEventHandler(Socket j_Socket);
		private event J_WebSocketOnPongEventHandler _OnPong;
		private Sync _webSocketOnPongEventHandler_Lock = new Sync();
		public event J_WebSocketOnPongEventHandler OnPong
		{
			add
			{
				try
				{                
					// The same lock is held while _OnPong is raised, so subscriptions cannot
					// change mid-raise.
					_webSocketOnPongEventHandler_Lock.Lock();
					this._OnPong +=value;				
				}
				finally
				{
					_webSocketOnPongEventHandler_Lock.Unlock();
				}
			}		
			remove
			{
				try
				{                
					_webSocketOnPongEventHandler_Lock.Lock();
					this._OnPong -=value;				
				}
				finally
				{
					_webSocketOnPongEventHandler_Lock.Unlock();
				}
			}
		}			

		public bool IsConnected
		{
			get
			{				
				// Reflects the transport connection, which is true before the upgrade has
				// finished.
				return TcpClient != null ? TcpClient.IsConnected : false;
			}
		}

		public int Port
		{
			get
			{	
				if (TcpClient != null) {
					return TcpClient.Port;
				} else {
					return 0;
				}
			}
		}

		public string RemoteAddress
		{
			get
			{				
				if (TcpClient != null) {
					return TcpClient.RemoteAddress;
				} else {
					return "0.0.0.0";
				}
			}
		}

		public string LocalAddress
		{
			get
			{				
				if (TcpClient != null) {
					return TcpClient.LocalAddress;
				} else {
					return "0.0.0.0";
				}
			}
		}

		public void Initialise (string host, int port, int bufferSize, string path)
		{	
			DBG.i ("Initialise ip = " + host + " port = " + port);
			_host = host;
			_port = port;
			_bufferSize = bufferSize;
			_path = path;
		}

		/// <summary>
		/// Pre negotiated connection change.
		/// </summary>
		/// <param name="j_Socket">J_ socket.</param>
		/// <param name="clientSocketStatus">Client socket status.</param>
		private void pre_negotiated_ConnectionChange(Socket j_Socket, J_SocketStatus clientSocketStatus)
		{
			DBG.d("Pre negotiated ConnectionChange: " + clientSocketStatus);

			if (J_SocketStatus.CONNECTED == clientSocketStatus)
			{
				// On transport connect the upgrade request is sent instead of reporting a
				// connection; CONNECTED is raised only after a 101 reply in pre_negotiated_RX.
				string toSend = "GET " + _path + " HTTP/1.1\r\n";
				toSend += "Host: " + RemoteAddress + ":" + Port + "\r\n";
				toSend += "Upgrade: websocket\r\n";
				toSend += "Connection: Upgrade\r\n";

				byte[] keyAsBytes = new byte[16];
				System.Random random = new System.Random();
				for (int i = 0; i < 16; ++i)
				{
					keyAsBytes[i] = (byte)random.Next(0, 256);
				}            
				// The handshake key is 16 random bytes in base64, as RFC 6455 requires.
				string key = Convert.ToBase64String(keyAsBytes);
				toSend += "Sec-WebSocket-Key: " + key + "\r\n";                  

				toSend += "Origin: null\r\n";			

				toSend += "Sec-WebSocket-Version: 13\r\n";

				// Add any custom upgrade headers
				foreach (KeyValuePair<string, string> header in _customUpgradeHeaders) {
					// Custom headers go after the standard ones, in dictionary order.
					toSend += header.Key + ": " + header.Value + "\r\n";
				}

				toSend += "Cache-Control: no cache\r\n";

				// Required for inner GET
				toSend += "\r\n";
				// The empty line added above ends the request headers.
				DBG.v("Upgrade Request: \r\n" + toSend);

				// Needs _rxBuffer already allocated by ConnectTo.
				System.Array.Clear(_rxBuffer, 0, _rxBuffer.Length);
				TcpClient.SendData(System.Text.Encoding.ASCII.GetBytes(toSend));
			} else {
				// Non-connected states are passed on; on disconnect the handshake callbacks are
				// removed so a later ConnectTo can register them again.
				Raise_SocketStatusChange(this, clientSocketStatus);
				if (J_SocketStatus.DISCONNECTED == clientSocketStatus) {
					DBG.v ("Pre negotiated ConnectionChange, unregister on disconnected");
					this._deregisterPrenegotiatedCallbacks ();
					if (onConnectionStatusChanged != null) {
						onConnectionStatusChanged(false);
					}
				}
			}
		}
			
		private void pre_negotiated_RX(Socket j_Socket, byte[] theData)
		{
			// ASCII decoding maps each byte to one character, so string offsets match byte offsets
			// in theData.
			this._preNegotiatedBuffer += System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length);
			if (this._preNegotiatedBuffer.Contains("\r\n\r\n"))
			{           
				DBG.v("Upgrade Response: \r\n" + this._preNegotiatedBuffer);

				// In this scenario we should stop listening to the Pre-negotiated events
				DBG.v ("Upgrade response, deregister prenegotiated callbacks");

				// The reply must begin with this exact status line; anything else, including
				// another 1.x version, closes the connection.
				if (this._preNegotiatedBuffer.IndexOf("HTTP/1.1 101 Switching Protocols") == 0)
				{
					// Success - we can now register regular callbacks
					DBG.v ("Upgrade response, register main callbacks");
					// Handshake callbacks come off before frame callbacks go on, so later reads
					// reach RX only.
					_deregisterPrenegotiatedCallbacks ();
					_registerWebSocketCallbacks ();
					//handle the websocket callbacks

					Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);

					if (onConnectionStatusChanged != null)
					{
						onConnectionStatusChanged(true);
					}

					// The first frames may have come in the same read as the response's header
					int firstFrame = this._preNegotiatedBuffer.IndexOf("\r\n\r\n") + 4 - (this._preNegotiatedBuffer.Length - theData.Length);
					// firstFrame is the offset in theData just past the header. For example, with
					// 10 characters buffered before a 50-byte read and the blank line at index 36,
					// the header ends at 40 and 40 - (60 - 50) = 30. Bytes 30 to 49 then go to RX
					// as frame data.
					if (firstFrame < theData.Length)
					{
						RX(this, theData.Skip(firstFrame).ToArray());
					}
				}
				else
				{
					this.DisconnectSocket();
					Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
					if (onConnectionStatusChanged != null)
					{
						onConnectionStatusChanged(false);
					}
				}    
				// Cleared after either outcome so a reconnect starts a fresh response.
				this._preNegotiatedBuffer = "";
			}
		}

		private void pre_negotiated_TX(Socket j_Socket, int numberOfBytes)
		{        	
			DBG.d("Sent: " + numberOfBytes);
		}

		private void DisconnectSocket()
		{
			DBG.d("DisconnectSocket; deregister all client callbacks and disconnect client " + Janus.Debug.Debug.ObjectID(TcpClient));

			// Both callback sets come off before the transport disconnects, so its resulting
			// status events do not re-enter this class.
			_deregisterPrenegotiatedCallbacks ();
			_deregisterWebSocketCallbacks ();

			TcpClient.Disconnect();

			// Any partly received frame or fragmented message is discarded.
			_posInSecondaryBuffer = _posInBuffer = 0;
			_preNegotiatedBuffer = "";

			if (onConnectionStatusChanged != null)
			{
				onConnectionStatusChanged(false);
			}
		}

		private void ConnectionChange(Socket j_Socket, J_SocketStatus clientSocketStatus)
		{
			DBG.d("ConnectionChange: " + clientSocketStatus);

			Raise_SocketStatusChange(this, clientSocketStatus);
			if (J_SocketStatus.DISCONNECTED == clientSocketStatus)
			{
				// A closed transport after the upgrade is handled the same way as a local
				// disconnect.
				this.DisconnectSocket();
			}
		}

		private void RX(Socket j_Socket, byte[] theData)
		{        	
			if (theData.Length > 0)
			{
				DBG.d("Received: " + theData.Length + " bytes");

				try
				{
					// Array.Copy throws when the data would overrun _rxBuffer; for example, 100
					// bytes arriving with 1000 of a 1024-byte buffer used is caught below and
					// drops the connection.
					Array.Copy(theData, 0, _rxBuffer, _posInBuffer, theData.Length);
					_posInBuffer += theData.Length;               

					this.AddDataToSecondBuffer();
					DBG.v("Bytes in buffer: " + _posInBuffer);
				}
				catch (Exception ex)
				{
					DBG.e("Exception doing copy: " + ex.ToString());
					DisconnectSocket();
				}
			}
		}

		private void TX(Socket j_Socket, int numberOfBytes)
		{
			DBG.d("Sent: " + numberOfBytes + " bytes");
			Raise_TX(this, numberOfBytes);
		} 


		private byte[] ToWebSocketPacket(byte[] theData)
		{
			byte[] ret;
			byte[] frameLength;
			byte[] mask = new byte[4];

			if (theData.Length < 126)
			{
				// Client frames must be masked, so the mask bit 128 is set with the 7-bit length.
				frameLength = new byte[1] { (byte)(128 | theData.Length) };    
			}
			else if (theData.Length <= 65535)
			{      
				frameLength = new byte[3];
				// 0xfe is the mask bit plus the 126 marker, followed by a 16-bit big-endian
				// length; for example, 300 bytes gives 0xfe, 0x01, 0x2C.
				frameLength[0] = 0xfe;
				frameLength[1] = (byte)(theData.Length >> 8);
				frameLength[2] = (byte)(theData.Length & 255);
			}
			else
			{
				// Packet too long - don't handle right now   
				return new byte[0];
			}

			System.Random random = new System.Random();
			for (int i = 0; i < 4; ++i)
			{
				mask[i] = (byte)random.Next(0, 256);
			}      

			// The four new mask bytes follow the length bytes and precede the masked payload.
			ret = new byte[1 + frameLength.Length + mask.Length + theData.Length];

			// 0x81 is FIN plus the text opcode; ping and pong callers overwrite this byte.
			ret[0] = 0x81;
			int j = 1;
			for (int i = 0; i < frameLength.Length; ++i, ++j)
			{
				ret[j] = frameLength[i];
			}

			for (int i = 0; i < mask.Length; ++i, ++j)
			{
				ret[j] = mask[i];
			}

			for (int i = 0; i < theData.Length; ++i, ++j)
			{
				ret[j] = (byte)(theData[i] ^ mask[i % 4]);
			}

			return ret;
		}		

		private void AddDataToSecondBuffer()
		{
			// Loops once per complete frame at the front of _rxBuffer and stops when too few bytes
			// remain for the next one.
			byte[] toRet = new byte[0];
			bool maskSet = false;
			bool more = false;
			int payloadLength = -1;
			int headerLen = 0;
            
			do 
			{
				DBG.v("ADTSB in loop");
				more = false;
				maskSet = false;
				payloadLength = -1;
				headerLen = 0;
				if (_posInBuffer != 0) {
					DBG.v("ADTSB _posInBuffer: " + _posInBuffer);
					// The high nibble holds FIN and the three reserved bits, so only 0x0 or 0x8
					// are accepted; any other value means the parse has lost frame alignment.
					if (_rxBuffer [0] >> 4 != 0 && _rxBuffer [0] >> 4 != 8) {
						DBG.v("ADTSB misaligned");
						DisconnectSocket ();
						return;
					}
			
					if (_posInBuffer >= 2)           
					{
						DBG.v("ADTSB more than 2 bytes");
						if ((_rxBuffer[1] & 128) == 128)
						{
							maskSet = true;
						}
						// Values 126 and 127 are markers for a 16-bit or 64-bit length; until
						// those extra bytes arrive, headerLen stays 0 and the frame waits.
						payloadLength = _rxBuffer[1] & 127;

						if (payloadLength < 126)
						{
							headerLen = 2;
						}
						else if (payloadLength == 126)
						{
							if (_posInBuffer >= 4)
							{
								payloadLength = (_rxBuffer[2] << 8);
								payloadLength += _rxBuffer[3];
								headerLen = 4;
							}
						}
						else if (payloadLength == 127)
						{
							if (_posInBuffer >= 10)
							{
								long extendedLength = 0;
								for (int b = 2; b < 10; ++b)
								{
									extendedLength <<= 8;
									extendedLength |= _rxBuffer[b];
								}

								// A frame whose payload can never fit in the receive buffer cannot be handled
								if (extendedLength < 0 || extendedLength > _rxBuffer.Length)
								{
									// A frame larger than _rxBuffer could never be completed, and
									// a 64-bit value with its top bit set reads as negative.
									DBG.v("ADTSB payload length out of range: " + extendedLength);
									DisconnectSocket ();
									return;
								}

								payloadLength = (int)extendedLength;

								headerLen = 10;
							}
						}
					}

					if (maskSet)
					{
						// The 4 mask bytes end the header; for example, a masked frame with a
						// 16-bit length has an 8-byte header.
						headerLen += 4;
					}

					DBG.v("ADTSB header len: " + headerLen + " payload len: " + payloadLength);
					// A frame is handled only when header and payload are all buffered; for
					// example, an unmasked 5-byte payload needs 7 bytes.
					if (payloadLength != -1 && _posInBuffer >= (payloadLength + headerLen))
					{
						DBG.v("ADTSB full payload");

						byte[] mask = new byte[4];
						if (maskSet)
						{
							mask[0] = _rxBuffer[headerLen - 4];
							mask[1] = _rxBuffer[headerLen - 3];
							mask[2] = _rxBuffer[headerLen - 2];
							mask[3] = _rxBuffer[headerLen - 1];
						}

						switch (_rxBuffer[0] & 15)
						{
							case 0x0: // Continuation frame
							case 0x1: // Text
							case 0x2: // Data

								DBG.v("ADTSB data frame " + (_rxBuffer[0] & 15));
								int j = 0;
								// A first byte above 127 means FIN is set, so this payload
								// completes the message.
								if (_rxBuffer[0] > 127)
								{
									// Final payload - put together with anything in stored buffer

									toRet = new byte[_posInSecondaryBuffer + payloadLength];
									// The message is the stored fragments followed by this
									// payload, unmasked; the fragment store is then emptied.
									if (_posInSecondaryBuffer != 0)
									{
										for (j = 0; j < _posInSecondaryBuffer; ++j)
										{
											toRet[j] = _secondaryBuffer[j];
										}
									}

									for (int i = headerLen, k = j, ctr = 0; i < (payloadLength + headerLen); ++i, ++k, ++ctr)
									{
										toRet[k] = _rxBuffer[i];

										if (maskSet)
										{
											toRet[k] = (byte)(toRet[k] ^ mask[ctr % 4]);
										}
									}

									if (_posInSecondaryBuffer != 0)
									{
										_posInSecondaryBuffer = 0;
									}
								}
								else
								{
									// More data to come so store it
									for (int i = headerLen, ctr = j; i < (payloadLength + headerLen) && (_posInSecondaryBuffer < _secondaryBuffer.Length); ++i, ++_posInSecondaryBuffer, ++ctr)
									{
										// Non-final fragments are unmasked into _secondaryBuffer;
										// copying stops when it is full.
										_secondaryBuffer[_posInSecondaryBuffer] = _rxBuffer[i];

										if (maskSet)
										{
											_secondaryBuffer[_posInSecondaryBuffer] = (byte)(_secondaryBuffer[_posInSecondaryBuffer] ^ mask[ctr % 4]);
										}
									}
								}

								break;
							case 0x8: // Connection Close

								DBG.v("ADTSB connection close frame");

								// A close frame ends the connection at once; any bytes after it
								// are discarded by DisconnectSocket.
								DisconnectSocket();
								return;      
                
							case 0x9: // Ping

								DBG.v("ADTSB ping frame");
								byte[] pingData = new byte[payloadLength];     // The pong carries the ping's data back
								for (int i = 0; i < payloadLength; ++i)
								{
									// If the ping was unmasked, the mask is all zeros and XOR
									// leaves the data unchanged.
									pingData[i] = (byte)(_rxBuffer[headerLen + i] ^ mask[i % 4]);
								}
								byte[] pongFrame = ToWebSocketPacket(pingData);
								// ToWebSocketPacket masks the echoed data; 0x8A replaces its first
								// byte to give FIN plus the pong opcode.
								pongFrame[0] = 0x8A;
								TcpClient.SendDataASync (pongFrame);
								toRet = new byte[0];

								break;
							case 0xA: // Pong
							
								DBG.v("ADTSB pong frame");
								try
								{                
									_webSocketOnPongEventHandler_Lock.Lock();
									if (_OnPong != null)
									{
										_OnPong(this);
									}            
								}
								finally
								{
									_webSocketOnPongEventHandler_Lock.Unlock();
								}
								toRet = new byte[0];

								break;
							default:
								// The other opcodes are undefined in the spec
								break;
						}

						// Remove processed data
						int packetLen = payloadLength + headerLen;
						// The handled frame is removed by shifting the remaining bytes to the
						// front; for example, 10 buffered bytes and a 7-byte frame leave 3 bytes
						// and another loop pass.
						DBG.v("ADTSB remove processed message, _posInBuffer: " + _posInBuffer + " packetLen: " + packetLen);

						Array.Copy(_rxBuffer, packetLen, _rxBuffer, 0, _posInBuffer - packetLen);
						_posInBuffer -= packetLen;

						if (_posInBuffer != 0)
						{
							more = true;
						}
					}
				}

				DBG.v("ADTSB toRet length: " + toRet.Length);
				if (toRet.Length != 0)
				{
					// Output in MLS
					Raise_RX(this, toRet);

					// Listeners get only complete messages, never control frames or non-final
					// fragments.
					if (onReceivedFromNetwork != null)
					{
						onReceivedFromNetwork(toRet);
					}

					_fullyParsedData = new byte[0];
				}
				toRet = new byte[0];
			} while (more); 
		}

		public void Connect()
		{
			// Reuses the host, port and buffer size from Initialise; ConnectTo stores only the
			// path.
			ConnectTo(_host, _port, _bufferSize, _path);
		}

		public void ConnectTo(string host, int port, int bufferSize, string path)
		{
			_path = path;
			DBG.d("WEBSOCKET Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

			// Fresh buffers of bufferSize are made on every connect, so one frame or reassembled
			// message can hold at most that many bytes.
			this._rxBuffer = new byte[bufferSize];
			this._secondaryBuffer = new byte[bufferSize];
			this._posInSecondaryBuffer = this._posInBuffer = 0;

			DBG.d("Register client pre-negotiated callbacks and connect to client");
			// Deregister socket callbacks - just in case this isn't the first call to connectTo
			this._deregisterWebSocketCallbacks();

			// Handshake callbacks must be in place before the transport connects so its CONNECTED
			// event triggers the upgrade request.
			this._registerPrenegotiatedCallbacks ();
			TcpClient.ConnectTo(host, port, bufferSize);
		}

		public void ConnectTo(string host, int port, string path)
		{
			ConnectTo(host, port, DEFAULT_BUFFERSIZE, path); 
		}

		public override void ConnectTo(string host, int port)
		{
			// Both overloads without a path throw, since the upgrade request needs one.
			throw new System.NotImplementedException ("WebSocket requires you also provide a path to connect to on upgrade");
		}

		public override void ConnectTo(string host, int port, int bufferSize)
		{
			throw new System.NotImplementedException ("WebSocket requires you also provide a path to connect to on upgrade");
		}

		public override void Disconnect()
		{        
			DBG.i("Disconnecting: " + RemoteAddress + ":" + Port);

			this._preNegotiatedBuffer = "";
			DisconnectSocket();
		}

		public override void SendData(byte[] theData)
		{
			DBG.d("To Send:" + System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length));            
			// Even the synchronous send goes out asynchronously as one masked text frame.
			TcpClient.SendDataASync(this.ToWebSocketPacket(theData));
		}

		public override void SendDataASync(byte[] theData)
		{
			TcpClient.SendDataASync(ToWebSocketPacket(theData));
		}

		public void SendPing()
		{
			byte[] p = ToWebSocketPacket(System.Text.Encoding.ASCII.GetBytes("PING"));
			// 0x89 gives FIN plus the ping opcode on a frame whose payload is "PING".
			p[0] = 0x89;
			TcpClient.SendDataASync(p);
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
			
		private void _registerPrenegotiatedCallbacks() {
			// The flag keeps each handler from being subscribed twice; removal below works because
			// delegates for the same target and method compare equal.
			if (this._prenegotiatedCallbacksRegistered == false) {
				TcpClient.SocketStatusChange += new J_SocketStatusChangeEventHandler(pre_negotiated_ConnectionChange);
				TcpClient.DataRX += new J_SocketRXEventHandler(pre_negotiated_RX);
				TcpClient.DataTX += new J_SocketTXEventHandler(pre_negotiated_TX);

				this._prenegotiatedCallbacksRegistered = true;
				DBG.v ("Prenegotiated callbacks registered on " + Janus.Debug.Debug.ObjectID (this.TcpClient));
			}
		}

		private void _deregisterPrenegotiatedCallbacks() {
			if (this._prenegotiatedCallbacksRegistered == true) {
				TcpClient.SocketStatusChange -= new J_SocketStatusChangeEventHandler(pre_negotiated_ConnectionChange);
				TcpClient.DataRX -= new J_SocketRXEventHandler(pre_negotiated_RX);
				TcpClient.DataTX -= new J_SocketTXEventHandler(pre_negotiated_TX);

				this._prenegotiatedCallbacksRegistered = false;
				DBG.v ("Prenegotiated callbacks deregistered on " + Janus.Debug.Debug.ObjectID (this.TcpClient));
			}
		}

		private void _registerWebSocketCallbacks() {
			if (this._websocketCallbacksRegistered == false) {
				TcpClient.SocketStatusChange += new J_SocketStatusChangeEventHandler(ConnectionChange);
				TcpClient.DataRX += new J_SocketRXEventHandler(RX);
				TcpClient.DataTX += new J_SocketTXEventHandler(TX);

				this._websocketCallbacksRegistered = true;
				DBG.v ("WebSocket callbacks registered on " + Janus.Debug.Debug.ObjectID (this.TcpClient));
			}
		}

		private void _deregisterWebSocketCallbacks() {
			if (this._websocketCallbacksRegistered == true) {
				TcpClient.SocketStatusChange -= new J_SocketStatusChangeEventHandler(ConnectionChange);
				TcpClient.DataRX -= new J_SocketRXEventHandler(RX);
				TcpClient.DataTX -= new J_SocketTXEventHandler(TX);

				this._websocketCallbacksRegistered = false;
				DBG.v ("WebSocket callbacks deregistered on " + Janus.Debug.Debug.ObjectID (this.TcpClient));
			}
		}
	}
}
