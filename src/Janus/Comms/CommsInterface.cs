using Janus.MessageHandler;
using System;
using System.Linq;

namespace Janus.Comms {
    /// <summary>
    /// Connection status changed event handler
    /// </summary>
    /// <param name="isConnected">Connection status</param>
    public delegate void ConnectionStatusChangedEventHandler(bool isConnected);

    /// <summary>
    /// Received data event handler
    /// </summary>
    /// <param name="data">data received from the network</param>
    public delegate void ReceivedFromNetworkEventHandler(byte[] data);
    
    /// <summary>
    /// Communications interface for network comms.
    /// </summary>
    public interface CommsInterface

    {

        /// <summary>

        /// Connect to the NetProvider object

        /// </summary>

        void Connect();



        /// <summary>

        /// Disconnect from the NetProvicer Object

        /// </summary>

        void Disconnect();



        /// <summary>

        /// Determine whether or not this object is connected.

        /// </summary>

        bool IsConnected { get; }



        /// <summary>

        /// Raised when the NetProvider object has a connection status change

        /// </summary>

        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;



        /// <summary>

        /// Raised when the NetProvider has received data from somewhere on the network

        /// </summary>

        event ReceivedFromNetworkEventHandler onReceivedFromNetwork;



        /// <summary>

        /// Send some data across the network

        /// </summary>

        /// <param name="data">Data to send</param>

        void SendData(byte[] data);



    }

    /// <summary>
    /// Adds a send that takes a message object. Implementers must supply both SendData overloads,
    /// since the byte-array one is inherited from CommsInterface.
    /// </summary>
    interface ExtendedCommsInterface : CommsInterface
    {
        /// <summary>
        /// Takes a message object rather than raw bytes.
        /// </summary>
        void SendData(object msg);
    }

}
