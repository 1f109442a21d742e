/*
 * Holds a fixed category and description per message. Inside this namespace, Type resolves to the
 * enum below rather than System.Type.
 */
using System;

namespace CALVABEX.Messaging
{
    public class Message
    {
        private Type type;
        private string description;

        public Message(Type type, string description)
        {
            this.type = type;
            this.description = description;
        }
        public string getDescription()
        {
            return description;
        }
        public Type getType()
        {
            return type;
        }
    }
    public enum Type
    {
        ERROR,
        MESSAGE,
        DEBUG,
        /// <summary>
        /// Aliases share values, so Error equals ERROR and Info equals MESSAGE.
        /// </summary>
        error = ERROR,
        Error = ERROR,
        success = MESSAGE,
        Info = MESSAGE
    };
}
