/*
 * Sends a framed command (command byte, length byte, data, checksum) and checks the single reply
 * byte. On the error marker it reads one more byte as the error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using CALVABEX.UpdaterLib.Exceptions;
using CALVABEX.UpdaterLib.Communication;

namespace CALVABEX.UpdaterLib.Commands
{
    class DynamicCommand : CommunicationCommand
    {
        byte expectedResponse;
        byte errorResponse;

        public DynamicCommand(byte command, byte[] data, byte expectedResponse, byte errorResponse, CommunicationPort communicationPort, String description) :
            base(communicationPort, description)
        {
            // The frame layout is command, data length, data, checksum. The length is cast to a
            // byte, so data of 256 bytes would be announced as 0.
            List<byte> c = new List<byte>();
            c.Add(command);
            c.Add((byte)data.Length);
            c.AddRange(data);
            // The checksum covers the command, the length and the data, and is appended last.
            c.Add(this.getChecksum(c.ToArray()));
            this.sendData = c.ToArray();
            this.expectedResponse = expectedResponse;
            this.errorResponse = errorResponse;
        }

        public override byte[] execute()
        {
            base.execute();

            // Any reply other than the expected byte ends in an exception: the error marker leads
            // to reading an error code, and anything else is reported as unexpected.
            byte response = this.receiveOneByte();
            if (response != this.expectedResponse)
            {
                if (response == this.errorResponse)
                {
                    byte error = this.receiveOneByte();
                    throw new CommandErrorReceivedException(this.sendData[0], this.sendData, error, Description);
                }
                else
                {
                    throw new CommandUnexpectedResponseException(this.sendData[0], this.sendData, response, Description);
                }
            }

            return new byte[0];

        }

        /// <summary>
        /// Two's-complement checksum: all frame bytes plus the checksum add up to a multiple of
        /// 256. For 10 02 01 02 the sum is 21, so the checksum is 235 (0xEB). When the sum is
        /// already a multiple of 256, 256 is cast to byte and gives 0.
        /// </summary>
        private byte getChecksum(byte[] data)
        {
            int sum = 0;
            for (int i = 0; i < data.Length; i++)
                sum += data[i];
            byte checksum = (byte)(256 - (sum % 256));
            if (Command.Debug)
            {
                Console.WriteLine("Checksum of " + BitConverter.ToString(data) + " is " + BitConverter.ToString(new byte[] { checksum }) + " ??");
            }
            return checksum;
        }
    }
}
