/*
 * Adds a sender and a receiver to a message; both are stored as given at construction, never
 * checked for null, and only readable afterwards.
 */
using System;

namespace CALVABEX.Messaging
{
    public class ExMessage : Message
    {
        private object receiver;
        private object sender;

        public ExMessage(Type type, string description, object receiver, object sender)
            : base(type, description)
        {
            this.receiver = receiver;
            this.sender = sender;
        }
        public object getReceiver()
        {
            return receiver;
        }
        public object getSender()
        {
            return sender;
        }
    }
}
