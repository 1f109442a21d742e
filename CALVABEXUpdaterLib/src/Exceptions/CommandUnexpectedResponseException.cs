/*
 * Raised when a reply byte is neither the expected value nor the error marker. It keeps that byte
 * for the expert message, which also looks it up as an error code.
 */
namespace CALVABEX.UpdaterLib.Exceptions
{
    class CommandUnexpectedResponseException : CommandException
    {
        byte receivedByte;
        public CommandUnexpectedResponseException(byte command, byte[] sendData, byte receivedByte, string commandDescription) :
            base("unexpected response received", command, sendData, commandDescription)
        {
            this.receivedByte = receivedByte;
        }

        public byte ReceivedByte { get { return this.receivedByte; } }
    }
}
