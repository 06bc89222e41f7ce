/*
 * Describes one outgoing message: its payload, optional tag and block position, timeout, retry
 * count, priority and response handler, plus the time it was queued. Every constructor except the
 * parameterless one delegates to the seven-argument one. Omitted values become -1 for timeout and
 * retries, null for tag and handler, NONE for block position and 0 for priority. markAsQueued and
 * getQueueAge work together to measure how long an item has waited.
 */
using System;
using System.Collections.Generic;

#pragma warning disable 1591

namespace Janus.MessageHandler
{
    public class MessageItem : ICloneable
    {
        // Only for use in comms implementations that need to ensure they only have one message in flight
        private long _queueTimestamp = -1;

        /// <summary>
        /// The copy constructor copies this field; nothing else in this class reads it.
        /// </summary>
        public bool InhibitTimer;
        
        public object Message { get; set; }
        public string Tag { get; set; }
        public int Timeout { get; set; }
        public BlockTagsType TagBlock { get; set; }
        public object ResponseHandler { get; set; }
        /// <summary>
        /// A typed view over ResponseHandler that returns null whenever the handler is not a
        /// Dictionary&lt;string, Action&lt;string&gt;&gt;; setting it replaces ResponseHandler.
        /// </summary>
        public Dictionary<string, Action<string>> ResponseExpectedWithFunction { get { return ResponseHandler as Dictionary<string, Action<string>>; } set { ResponseHandler = value; } }
        public int Priority { get; set; }
        public int Retries = -1;

        public MessageItem()
        {
        }
        
        /// <summary>
        /// Copies every public setting, including InhibitTimer, but not the queue timestamp. A copy
        /// therefore starts unqueued, and getQueueAge returns 0 until it is marked. Message and
        /// ResponseHandler refer to the same objects as in the source.
        /// </summary>
        public MessageItem(MessageItem messageItem) : this(messageItem.Message, messageItem.Tag, messageItem.TagBlock, messageItem.Timeout, messageItem.ResponseHandler, messageItem.Retries, messageItem.Priority)
        {
            InhibitTimer = messageItem.InhibitTimer;
        }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout,
            object responseHandler, int retries, int priority)
        {
            Message = message;
            Tag = tag;
            TagBlock = position;
            ResponseHandler = responseHandler;
            Retries = retries;
            Priority = priority;
            Timeout = timeout;
        }

        public MessageItem(object message) : this(message, null, BlockTagsType.NONE, -1, null, -1, 0)
        {
        }

        public MessageItem(object message, int timeout) : this(message, null, BlockTagsType.NONE, timeout, null, -1, 0)
        {
        }

        public MessageItem(object message, int timeout, int retries)
            : this(message, null, BlockTagsType.NONE, timeout, null, retries, 0)
        {
        }

        public MessageItem(object message, string tag) : this(message, tag, BlockTagsType.NONE, -1, null, -1, 0)
        {
        }

        public MessageItem(object message, string tag, int timeout)
            : this(message, tag, BlockTagsType.NONE, timeout, null, -1, 0)
        {
        }

        public MessageItem(object message, string tag, int timeout, int retries)
            : this(message, tag, BlockTagsType.NONE, timeout, null, retries, 0)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout)
            : this(message, tag, position, timeout, null, -1, 0)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout, int retries)
            : this(message, tag, position, timeout, null, retries, 0)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout, int retries, int priority)
            : this(message, tag, position, timeout, null, retries, priority)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout, object responseHandler)
            : this(message, tag, position, timeout, responseHandler, -1, 0)
        {
        }

        public MessageItem(object message, object responseHandler)
            : this(message, null, BlockTagsType.NONE, -1, responseHandler, -1, 0)
        {
        }

        public virtual object Clone()
        {
            return new MessageItem(this);
        }

        public void markAsQueued()
        {
            _queueTimestamp = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Returns whole seconds since markAsQueued, truncated by integer division, or 0 if the
        /// item was never marked. Example: 25,000,000 elapsed ticks divided by 10,000,000 ticks per
        /// second gives 2.
        /// </summary>
        public long getQueueAge()
        {
            if (_queueTimestamp < 0) { return 0; }

            const long seconds = 1000 * 1000 * 10; // (ticks in a second)

            return (DateTime.Now.Ticks - _queueTimestamp) / seconds;
        }
    }
}
