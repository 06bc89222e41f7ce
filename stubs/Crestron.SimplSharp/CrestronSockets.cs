// Stand-in for Crestron's SDK (Crestron.SimplSharp.CrestronSockets): TCP, TLS and UDP
// sockets as the module calls them, doing their work through System.Net.Sockets.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    /// <summary>
    /// Only three states exist here, so a failed connect and a link broken by the server both show
    /// as SOCKET_STATUS_NO_CONNECT, whereas Crestron's SocketStatus has separate states such as
    /// SOCKET_STATUS_CONNECT_FAILED and SOCKET_STATUS_BROKEN_REMOTELY for those cases.
    /// </summary>
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_WAITING,
        SOCKET_STATUS_CONNECTED
    }

    /// <summary>
    /// Only two codes exist, so every failure in this stub comes back as SOCKET_NOT_CONNECTED,
    /// whereas Crestron's SocketErrorCodes has more specific codes.
    /// </summary>
    public enum SocketErrorCodes
    {
        SOCKET_OK,
        SOCKET_NOT_CONNECTED
    }

    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient myTCPClient, SocketStatus clientSocketStatus);
    public delegate void TCPClientConnectCallback(TCPClient myTCPClient);
    public delegate void TCPClientReceiveCallback(TCPClient myTCPClient, int numberOfBytesReceived);
    public delegate void TCPClientSendCallback(TCPClient myTCPClient, int numberOfBytesSent);

    public delegate void SecureTCPClientSocketStatusChangeEventHandler(SecureTCPClient myTCPClient, SocketStatus clientSocketStatus);
    public delegate void SecureTCPClientConnectCallback(SecureTCPClient myTCPClient);
    public delegate void SecureTCPClientReceiveCallback(SecureTCPClient myTCPClient, int numberOfBytesReceived);
    public delegate void SecureTCPClientSendCallback(SecureTCPClient myTCPClient, int numberOfBytesSent);

    public delegate void UDPServerReceiveCallback(UDPServer myUDPServer, int numberOfBytesReceived);
    public delegate void UDPServerSendCallback(UDPServer myUDPServer, int numberOfBytesSent);

    /// <summary>The work shared by TCPClient and SecureTCPClient: one stream connection to a server.</summary>
    public abstract class StreamClientBase : IDisposable
    {
        private readonly object _lock = new object();
        private TcpClient _tcp;
        private Stream _stream;
        private SocketStatus _status = SocketStatus.SOCKET_STATUS_NO_CONNECT;

        protected StreamClientBase(string addressToConnectTo, int portNumber, int bufferSize)
        {
            AddressClientConnectedTo = addressToConnectTo;
            PortNumber = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public string AddressClientConnectedTo { get; private set; }
        public int PortNumber { get; private set; }
        public byte[] IncomingDataBuffer { get; private set; }

        public SocketStatus ClientStatus
        {
            get { return _status; }
        }

        protected abstract void RaiseStatusChange(SocketStatus status);

        protected virtual Stream OpenStream(NetworkStream stream)
        {
            return stream;
        }

        private void SetStatus(SocketStatus status)
        {
            lock (_lock)
            {
                if (_status == status)
                {
                    return;
                }
                _status = status;
            }
            RaiseStatusChange(status);
        }

        protected SocketErrorCodes Connect(Action done)
        {
            SetStatus(SocketStatus.SOCKET_STATUS_WAITING);
            Task.Run(delegate
            {
                TcpClient tcp = new TcpClient();
                try
                {
                    tcp.Connect(AddressClientConnectedTo, PortNumber);
                    Stream stream = OpenStream(tcp.GetStream());
                    lock (_lock)
                    {
                        _tcp = tcp;
                        _stream = stream;
                    }
                    SetStatus(SocketStatus.SOCKET_STATUS_CONNECTED);
                }
                catch (Exception)
                {
                    tcp.Close();
                    SetStatus(SocketStatus.SOCKET_STATUS_NO_CONNECT);
                }
                done();
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        protected SocketErrorCodes Receive(Action<int> received)
        {
            TcpClient tcp;
            Stream stream;
            lock (_lock)
            {
                tcp = _tcp;
                stream = _stream;
            }
            if (stream == null)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
            stream.ReadAsync(IncomingDataBuffer, 0, IncomingDataBuffer.Length).ContinueWith(delegate(Task<int> read)
            {
                int count = read.IsCompletedSuccessfully ? read.Result : 0;
                if (count == 0)
                {
                    // The connection broke: only the live one changes the status
                    if (Close(tcp))
                    {
                        SetStatus(SocketStatus.SOCKET_STATUS_NO_CONNECT);
                    }
                }
                received(count);
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            Stream stream;
            lock (_lock)
            {
                stream = _stream;
            }
            if (stream == null)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
            try
            {
                stream.Write(data, 0, length);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        protected SocketErrorCodes SendAsync(byte[] data, int length, Action<int> sent)
        {
            SocketErrorCodes result = SendData(data, length);
            if (result == SocketErrorCodes.SOCKET_OK)
            {
                sent(length);
            }
            return result;
        }

        private bool Close(TcpClient tcp)
        {
            lock (_lock)
            {
                if (tcp == null || tcp != _tcp)
                {
                    return false;
                }
                _tcp = null;
                _stream = null;
            }
            tcp.Close();
            return true;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            TcpClient tcp;
            lock (_lock)
            {
                tcp = _tcp;
            }
            Close(tcp);
            SetStatus(SocketStatus.SOCKET_STATUS_NO_CONNECT);
            return SocketErrorCodes.SOCKET_OK;
        }

        public void Dispose()
        {
            DisconnectFromServer();
        }
    }

    public class TCPClient : StreamClientBase
    {
        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;

        public TCPClient(string addressToConnectTo, int portNumber, int bufferSize)
            : base(addressToConnectTo, portNumber, bufferSize)
        {
        }

        protected override void RaiseStatusChange(SocketStatus status)
        {
            TCPClientSocketStatusChangeEventHandler handler = SocketStatusChange;
            if (handler != null)
            {
                handler(this, status);
            }
        }

        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            return Connect(delegate { callback(this); });
        }

        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            return Receive(delegate(int count) { callback(this, count); });
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, TCPClientSendCallback callback)
        {
            return SendAsync(data, length, delegate(int count) { callback(this, count); });
        }
    }

    /// <summary>TCPClient over TLS (SslStream).</summary>
    public class SecureTCPClient : StreamClientBase
    {
        public event SecureTCPClientSocketStatusChangeEventHandler SocketStatusChange;

        public SecureTCPClient(string addressToConnectTo, int portNumber, int bufferSize)
            : base(addressToConnectTo, portNumber, bufferSize)
        {
        }

        protected override Stream OpenStream(NetworkStream stream)
        {
            SslStream ssl = new SslStream(stream);
            ssl.AuthenticateAsClient(AddressClientConnectedTo);
            return ssl;
        }

        protected override void RaiseStatusChange(SocketStatus status)
        {
            SecureTCPClientSocketStatusChangeEventHandler handler = SocketStatusChange;
            if (handler != null)
            {
                handler(this, status);
            }
        }

        public SocketErrorCodes ConnectToServerAsync(SecureTCPClientConnectCallback callback)
        {
            return Connect(delegate { callback(this); });
        }

        public SocketErrorCodes ReceiveDataAsync(SecureTCPClientReceiveCallback callback)
        {
            return Receive(delegate(int count) { callback(this, count); });
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, SecureTCPClientSendCallback callback)
        {
            return SendAsync(data, length, delegate(int count) { callback(this, count); });
        }
    }

    /// <summary>UDP endpoint on UdpClient: sends to the given address and port from a socket of its own
    /// and receives what comes back to that socket.</summary>
    public class UDPServer : IDisposable
    {
        private UdpClient _udp;

        public UDPServer(string addressToAcceptConnectionFrom, int portNumber, int bufferSize)
        {
            AddressToAcceptConnectionFrom = addressToAcceptConnectionFrom;
            PortNumber = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
            ServerStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        }

        public string AddressToAcceptConnectionFrom { get; private set; }
        public int PortNumber { get; private set; }
        public byte[] IncomingDataBuffer { get; private set; }
        public string IPAddressLastMessageReceivedFrom { get; private set; }
        public SocketStatus ServerStatus { get; private set; }

        public SocketErrorCodes EnableUDPServer()
        {
            // The socket binds to a free port that the system picks, not to PortNumber, which
            // serves here only as the destination port in SendData; Crestron's UDPServer listens
            // on the port it is given.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            ServerStatus = SocketStatus.SOCKET_STATUS_CONNECTED;
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisableUDPServer()
        {
            UdpClient udp = _udp;
            _udp = null;
            ServerStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            if (udp != null)
            {
                udp.Close();
            }
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes ReceiveDataAsync(UDPServerReceiveCallback callback)
        {
            UdpClient udp = _udp;
            if (udp == null)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
            // Datagrams from any sender are accepted here, because the address given to the
            // constructor does not filter them as it does in Crestron's UDPServer.
            udp.ReceiveAsync().ContinueWith(delegate(Task<UdpReceiveResult> read)
            {
                int count = 0;
                if (read.IsCompletedSuccessfully)
                {
                    count = Math.Min(read.Result.Buffer.Length, IncomingDataBuffer.Length);
                    Array.Copy(read.Result.Buffer, IncomingDataBuffer, count);
                    IPAddressLastMessageReceivedFrom = read.Result.RemoteEndPoint.Address.ToString();
                }
                callback(this, count);
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            UdpClient udp = _udp;
            if (udp == null)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
            try
            {
                udp.Send(data, length, AddressToAcceptConnectionFrom, PortNumber);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (SocketException)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, UDPServerSendCallback callback)
        {
            SocketErrorCodes result = SendData(data, length);
            if (result == SocketErrorCodes.SOCKET_OK)
            {
                callback(this, length);
            }
            return result;
        }

        public void Dispose()
        {
            DisableUDPServer();
        }
    }
}
