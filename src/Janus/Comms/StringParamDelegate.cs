/*
 * Declares a void callback that takes one SimplSharpString argument.
 */
using Crestron.SimplSharp;

namespace Janus.Comms
{
    internal delegate void StringParamDelegate(SimplSharpString str);
}
