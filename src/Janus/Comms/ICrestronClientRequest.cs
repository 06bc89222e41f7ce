/*
 * A request description that a client fills in before dispatch: URL, method name, body as bytes or
 * string, content type and header values. Only Url can be read back.
 */
using System;

using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;

using Janus.Debug;

namespace Janus.Comms
{
    /// <summary>
    /// Models a request that will be sent.
    /// </summary>
    public interface ICrestronClientRequest
    {
        UrlParser Url { get; set; }
        String RequestType { set; }
        byte[] ContentBytes { set; }
        string ContentString { set; }
        string ContentType { set; }

        void SetHeaderValue(string key, string value);
    }
}
