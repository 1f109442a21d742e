/*
 * Carries the error code a device sent after its error response. InquiryCommand throws it together
 * with the command byte and the sent data, and its message is fixed to "error received".
 */
using CALVABEX.UpdaterLib.Exceptions;

namespace CALVABEX.UpdaterLib.Exceptions
{
    class CommandErrorReceivedException : CommandException
    {
        private byte errorCode;

        public CommandErrorReceivedException(byte command, byte[] sendData, byte errorCode, string commandDescription)
            : base("error received", command, sendData, commandDescription)
        {
            this.errorCode = errorCode;
        }

        public byte ErrorCode
        {
            get
            {
                return this.errorCode;
            }
        }
    }
}
