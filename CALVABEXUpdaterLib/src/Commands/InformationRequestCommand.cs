/*
 * Sends a raw request, lets MultiByteCommand check the acknowledgement, and then reads a fixed
 * number of reply bytes. It returns them so the executor passes them on for translation.
 */
using System;

using CALVABEX.UpdaterLib.Exceptions;
using CALVABEX.UpdaterLib.Communication;
using System.Threading;

namespace CALVABEX.UpdaterLib.Commands
{
    class InformationRequestCommand : MultiByteCommand
    {
        int responseLength;

        public InformationRequestCommand(byte[] command, byte expectedResponse, int responseLength, CommunicationPort communicationPort, String description) :
            base(command, expectedResponse, communicationPort, description)
        {
            this.responseLength = responseLength;
        }

        public override byte[] execute()
        {
            // The base call has already paused for delay and may have read a trailing checksum
            // byte, so the pause below adds another delay milliseconds before the data.
            base.execute();
            Thread.Sleep(delay);
            // With responseLength 0 the array is empty, and the executor shows nothing for this
            // command.
            byte[] returnData = new byte[this.responseLength];
            for (int i = 0; i < this.responseLength; i++)
            {
                returnData[i] = this.receiveOneByte();
            }
            return returnData;
        }
    }
}
