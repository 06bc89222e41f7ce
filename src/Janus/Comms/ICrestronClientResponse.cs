using System.Collections.Generic;

namespace Janus.Comms {
    /// <summary>
    /// Models a response to a request.
    /// </summary>
    public interface ICrestronClientResponse
    {
        int Code { get; }
        string FirstHeader { get; }
        byte[] ContentBytes { get; }
        string ContentString { get; }

        /// <summary>
        /// Fills the caller's dictionary instead of returning a new one.
        /// </summary>
        void GetHeaders(Dictionary<string, string> outHeaders);
    }
}
