/*
 * Sends a one-byte command, optionally waits, and classifies the single reply as success, device
 * error (followed by an error code byte) or unexpected. An expected response of 0xFF skips
 * reading.
 */
using System;

using CALVABEX.UpdaterLib.Exceptions;
using CALVABEX.UpdaterLib.Communication;
using System.Threading;

namespace CALVABEX.UpdaterLib.Commands
{
    class SimpleCommand : CommunicationCommand
    {
        byte expectedResponse;
        byte errorResponse;
        int waitInMs;

        public SimpleCommand(byte command, byte expectedResponse, byte errorResponse, CommunicationPort communicationPort, String description) :
            base(communicationPort, description)
        {
            // The frame is just the command byte, so error reports show it as both command and
            // send data.
            this.sendData = new byte[] { command };
            this.expectedResponse = expectedResponse;
            this.errorResponse = errorResponse;
            waitInMs = 0;
        }

        public SimpleCommand(byte command, int waitInMs, byte expectedResponse, byte errorResponse, CommunicationPort communicationPort, String description) :
            base(communicationPort, description)
        {
            this.sendData = new byte[] { command };
            this.expectedResponse = expectedResponse;
            this.errorResponse = errorResponse;
            this.waitInMs = waitInMs;
        }

        public override byte[] execute()
        {
            base.execute();
            // With 0xFF expected, nothing is read and the call succeeds right after writing.
            if (this.expectedResponse == 0xFF)
            {
                return new byte[0];
            }
            // The short constructor sets 0, so this sleep does not delay.
            Thread.Sleep(waitInMs);
            byte response = this.receiveOneByte();
            // The expected value is tested before the error marker, so if both were equal, the
            // error path could never run.
            if (response == this.expectedResponse)
            {
                return new byte[0];
            }
            if (response == this.errorResponse)
            {
                byte error = this.receiveOneByte();
                throw new CommandErrorReceivedException(this.sendData[0], this.sendData, error, Description);
            }
            // Any other byte is reported as unexpected, without reading further.
            throw new CommandUnexpectedResponseException(this.sendData[0], this.sendData, response, Description);
        }
    }
}
