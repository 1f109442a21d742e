/*
 * Raised when writing to or reading from the port times out, with a fixed message. The executor
 * catches it before the general CommandException.
 */
using System;

namespace CALVABEX.UpdaterLib.Exceptions
{
    class CommandTimeoutException : CommandException
    {
        public CommandTimeoutException(byte command, byte[] sendData, String commandDescription) :
            base( "command timeout occurred", command, sendData, commandDescription)
        {
        }
    }
}
