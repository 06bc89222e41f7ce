using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;

using Janus.Debug;

namespace Janus.Comms
{
    /// <summary>
    /// Models a Crestron client that can be used for HTTP requests
    /// </summary>
    internal interface ICrestronClient
    {
        /// <summary>
        /// Setters only, so a caller can configure the client but never read settings back.
        /// </summary>
        string UserName { set; }
        string Password { set; }
        string UserAgent { set; }
        bool KeepAlive { set; }
        string Accept { set; }
        int Timeout { set; }
        bool TimeoutEnabled { set; }

        ICrestronClientRequest NewRequest();

        /// <summary>
        /// Sends a request obtained from NewRequest on this same client.
        /// </summary>
        ICrestronClientResponse Dispatch(ICrestronClientRequest request);
    }
}
