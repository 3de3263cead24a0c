/*
 * Carries one message through the mapped-file channel as JSON; the answer delegate is marked
 * non-serialized and runs locally once the reply arrives.
 */
using System;

namespace ProcessCommunication
{
    [Serializable]
    public class MessageToClient
    {
        public int messageId;
        public bool isCallback;
        public Guid guid;
        public string data;
        [NonSerialized]
        public Action onAnswerCallback;
        public bool shouldWait = false;
    }
}
