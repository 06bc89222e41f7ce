using System;
using Crestron.SimplSharp;
using Janus.Comms;

namespace Janus.Crestron.WelneVan.DirectorSeries
{
    /// <summary>
    /// 
    /// This component is an extension of <b see="CrestronMsgHandler"/> and has responsibility to arrange how messages are
    /// coordinated and send to the Crestron TCP Socket.
    /// 
    /// The message handler extension adds inbound message handling (both in terms of initial handshake and completed messages)
    /// 
    /// </summary>
    public partial class AVSwitcher
    {
        private class CrestronSharpMsgHandler : MessageHandler.CrestronMsgHandler
        {
            private AVSwitcher _parent;

            public CrestronSharpMsgHandler(AVSwitcher parent)
                : base(parent)
            {
                // Keeps a typed reference so the switcher's own callback can be reached.
                _parent = parent;
            }
            protected override void _dataHandler(String msg, String tag)
            {
                // Every completed message is forwarded unchanged, with its tag, to the owning
                // switcher, so inbound handling lives there.
                _parent.OnCompleteMessageReceived(msg, tag);
            }
        }
    }
}
