/*
 * Sends the given bytes exactly as passed, with no framing or checksum added, and checks one reply
 * byte. Replies 0x15 and 0x06 are each followed by one more byte, which is read and dropped.
 */
using System;

using CALVABEX.UpdaterLib.Exceptions;
using CALVABEX.UpdaterLib.Communication;
using System.Threading;

namespace CALVABEX.UpdaterLib.Commands
{
    class MultiByteCommand : CommunicationCommand
    {
        /// <summary>
        /// Protected so InformationRequestCommand keeps the same acknowledgement check.
        /// </summary>
        protected byte expectedResponse;

        public MultiByteCommand(byte[] command, Byte expectedResponse, CommunicationPort communicationPort, String description) : base(communicationPort, description)
        {
            this.sendData = command;
            this.expectedResponse = expectedResponse;
        }

        public override byte[] execute()
        {
            base.execute();
            byte response = this.receiveOneByte();
            // An expected value of 255 accepts any reply byte.
            if (response != this.expectedResponse && this.expectedResponse != 255)
            {
                throw new CommandUnexpectedResponseException(this.sendData[0], this.sendData, response, Description);
            }
            Thread.Sleep(delay); // add small delay in order to let the mcu handle its requests.
            // This check runs on the actual reply, so it also applies when 255 let any byte
            // through.
            if (response == 0x15 || response == 0x06)
            {
                this.receiveOneByte(); // for binboot, read checksum
            }
            return new byte[0];
        }
    }
}
