/*
 * Contract for objects that handle an incoming Crestron HTTP server request event.
 */
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms {
    public interface IServerRequestHandler
    {
        void HandleResponse(OnHttpRequestArgs e);
    }
}
