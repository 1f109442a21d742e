/*
 * Sends a programming frame: command byte, 32-bit big-endian address, data and checksum. It then
 * optionally waits and checks one reply byte. The two constructors differ only in the wait before
 * reading; an expected response of 0xFF skips reading altogether.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using CALVABEX.UpdaterLib.Exceptions;
using CALVABEX.UpdaterLib.Communication;
using System.Threading;

namespace CALVABEX.UpdaterLib.Commands
{
    class ProgrammerCommand : CommunicationCommand
    {
        byte expectedResponse;
        byte errorResponse;
        int waitMs;

        public ProgrammerCommand(byte command, int address, byte [] data, byte expectedResponse, byte errorResponse, CommunicationPort communicationPort, String description) :
            base(communicationPort, description)
        {
            // The address goes high byte first: 0x00012345 is sent as 00 01 23 45. Unlike
            // DynamicCommand, this frame carries no length byte.
            List<byte> c = new List<byte>();
            c.Add(command);
            c.Add((byte)(address >> 24));
            c.Add((byte)(address >> 16));
            c.Add((byte)(address >> 8));
            c.Add((byte)(address));
            c.AddRange(data);
            // The checksum covers the command, the address and the data. For 31 00 00 10 00 AA the
            // sum is 235, so 0x15 is appended.
            c.Add( this.getChecksum(c.ToArray()));
            this.sendData = c.ToArray();
            this.expectedResponse = expectedResponse;
            this.errorResponse = errorResponse;
            // The short constructor reads the reply without waiting.
            waitMs = 0;
        }

        public ProgrammerCommand(byte command, int address, byte[] data, int waitMs, byte expectedResponse, byte errorResponse, CommunicationPort communicationPort, String description) :
            base(communicationPort, description)
        {
            List<byte> c = new List<byte>();
            c.Add(command);
            c.Add((byte)(address >> 24));
            c.Add((byte)(address >> 16));
            c.Add((byte)(address >> 8));
            c.Add((byte)(address));
            c.AddRange(data);
            c.Add(this.getChecksum(c.ToArray()));
            this.sendData = c.ToArray();
            this.expectedResponse = expectedResponse;
            this.errorResponse = errorResponse;
            // Milliseconds to sleep after sending and before the reply is read.
            this.waitMs = waitMs;
        }

        public override byte[] execute()
        {
            base.execute();
            // 0xFF as the expected response means no reply is read; the command succeeds as soon
            // as the frame is written.
            if (this.expectedResponse == 0xFF)
            {
                return new byte[0];
            }
            Thread.Sleep(waitMs);
            byte response = this.receiveOneByte();
            if (response != this.expectedResponse)
            {
                if (response == this.errorResponse)
                {
                    // After the error marker the device sends one more byte, the error code, which
                    // goes into the exception.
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
        /// Each frame byte is added to an int, so no overflow occurs before the modulo. 256 minus
        /// the remainder makes the total of frame and checksum a multiple of 256; a remainder of 0
        /// gives 0.
        /// </summary>
        private byte getChecksum(byte[] data)
        {
            int sum = 0;
            for(int i=0; i < data.Length; i++)
                sum += data[i];
            byte checksum = (byte)(256 - (sum % 256));
            if (Command.Debug)
            {
                Console.WriteLine("Checksum of " + BitConverter.ToString(data) + " is " + BitConverter.ToString(new byte[] { checksum} ) + " ??");
            }
            return checksum;
        }
    }
}
