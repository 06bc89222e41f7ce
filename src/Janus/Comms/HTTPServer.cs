using System.Linq;
using IDebug = Janus.Debug.Debug;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms {
	/// <summary>This class is a wrapper round Crestron's HTTP Server class, simplifying it's instantiation and making it usable from the ControlSurface
	/// as a client.
	/// </summary>
	public class HTTPServer {

        private IServerRequestHandler _requestHandler;
		private HttpServer _server;
        public HTTPServer()
        {
            this._server = new HttpServer();
        }

        public void Initialise(int portNum, OnHttpRequestHandler handler)
        {
            // The port must be set before Open starts listening.
            this._server.Port = portNum; // Change the port number when needed
            // Each call adds another subscription, so a second Initialise makes every request
            // reach both handlers.
            this._server.OnHttpRequest += handler;
            this._server.Open();
        }
        private void OnLocalRequestHandler(object sender, OnHttpRequestArgs e)
        {
            this._requestHandler.HandleResponse(e);
        }
        public void Initialise(int portNum, IServerRequestHandler handler)
        {
            this._server.Port = portNum; // Change the port number when needed
            // The handler is stored before subscribing and opening, so the first request never
            // reaches OnLocalRequestHandler with it unset.
            this._requestHandler = handler;
            this._server.OnHttpRequest += new OnHttpRequestHandler(this.OnLocalRequestHandler);
            this._server.Open();
        }

        public void StopListener()
        {
            this._server.Close();
        }

        /// <summary>Standard debug management...</summary>
		protected static readonly IDebug DBG = new IDebug(typeof(HTTPServer).FullName);


	}
}
