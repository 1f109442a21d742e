/*
 * The base exception for failed device commands. Next to the message it keeps the first command
 * byte, the sent frame and the step description, which the executor puts into its user and expert
 * messages.
 */
using System;

namespace CALVABEX.UpdaterLib.Exceptions
{
    class CommandException : Exception
    {
        byte command;
        byte[] sendData;
        String commandDescription;
        public CommandException(String message, byte command, byte[] sendData, String commandDescription) :
            base(message)
        {
            this.command = command;
            this.sendData = sendData;
            this.commandDescription = commandDescription;
        }
        /// <summary>
        /// The first byte of the sent frame, shown by the executor in hex.
        /// </summary>
        public byte Command { get { return this.command; } }
        public byte[] SendData { get { return sendData; } }
        public string CommandDescription { get { return commandDescription; } }
    }
}
