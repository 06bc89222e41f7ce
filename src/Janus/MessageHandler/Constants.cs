/*
 * Lists block-tag positions; MessageItem constructors default to NONE.
 */
namespace Janus.MessageHandler {
    public enum BlockTagsType {
        SINGLE,
        BLOCKSTART,
        BLOCKEND,
        INBLOCK,
        NONE
    }
}
