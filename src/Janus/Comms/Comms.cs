using System.Linq;
using Crestron.SimplSharp;
using Janus.Debug;
using Crestron.SimplSharp.Net.Http;
using System.Text;

namespace Janus.Comms
{
    /// <summary>The base class for any network communication.
    /// <para>It can handle both connected and connectionless communications but note that unless it is operating as a UDP server it will receive all datagrams no matter what IP address they come from.</para>
    /// </summary>
    /// <seealso cref="ConnectionlessComms" />
    public class Comms
    {
        #region constants
        /// <summary>Crestron documentation says they use this encoding.  Whether argument to encoding is deprecated is not documented.</summary>
        public static readonly Encoding BYTE_ENCODING = Encoding.GetEncoding(28591);
        #endregion
    }
}
