/*
 * Declares a void callback that receives one MessageItem argument.
 */
namespace Janus.MessageHandler {
    internal delegate void MessageTimedOutDelegate(MessageItem msg);
}
