using Janus.Crestron.WelneVan.DirectorSeries;

namespace Janus.MessageHandler
{
    /// <summary>
    /// The Crestron TCP message handler that AVSwitcher extends: the queue, polling and input
    /// parsing of CrestronSharpMsgHandler, with each complete message handed to _dataHandler.
    /// </summary>
    internal abstract class CrestronMsgHandler : CrestronSharpMsgHandler
    {
        /// <summary>
        /// The owning AVSwitcher goes straight to the base handler; nothing is added here.
        /// </summary>
        protected CrestronMsgHandler(AVSwitcher parent)
            : base(parent)
        {
        }
    }
}
