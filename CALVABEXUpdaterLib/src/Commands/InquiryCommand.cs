/*
 * Stores a single command byte as sendData and, after the base execute, reads a framed reply. The
 * framing is a status byte, followed either by an error code or by a length, that many data bytes
 * and a checksum. The status byte picks the path: the error value throws
 * CommandErrorReceivedException carrying the code, the expected value returns the data, and any
 * other value throws CommandUnexpectedResponseException. A checksum byte of 0 is accepted without
 * checking; any other value must equal getChecksum over the status byte, the length byte and the
 * data.
 */
using System;
using System.Collections.Generic;
using CALVABEX.UpdaterLib.Communication;
using CALVABEX.UpdaterLib.Exceptions;

namespace CALVABEX.UpdaterLib.Commands
{
    class InquiryCommand : CommunicationCommand
    {
        private byte expectedResponse;
        private byte errorResponse;

        public InquiryCommand(byte command, byte expectedResponse, byte errorResponse, CommunicationPort communicationPort, string description)
            : base(communicationPort, description)
        {
            this.sendData = new byte[] { command };
            this.expectedResponse = expectedResponse;
            this.errorResponse = errorResponse;
        }

        public override byte[] execute()
        {
            base.execute();

            // Waits 600 ms before the first read, so each inquiry lasts at least that long however
            // fast the device replies.
            System.Threading.Thread.Sleep(600);

            byte received = this.receiveOneByte();
            if (received == errorResponse)
            {
                byte errorCode = this.receiveOneByte();

                throw new CommandErrorReceivedException(sendData[0], this.sendData, errorCode, Description);
            }
            else
                if (received == expectedResponse)
                {
                    // The length is one byte, so a reply carries 0 to 255 data bytes. A length of
                    // 0 gives an empty array and the next byte read is the checksum.
                    int responseSize = this.receiveOneByte();
                    byte[] retValue = new byte[responseSize];
                    for (int i = 0; i < responseSize; i++)
                    {
                        retValue[i] = this.receiveOneByte();
                    }
                    byte checksum = base.receiveOneByte();

                    // Javamcus do not have checksums
                    if (checksum != 0)
                    {
                       List<byte> received_Neu = new List<byte>();
                        received_Neu.Add(this.expectedResponse);
                        received_Neu.Add((byte)responseSize);

                        received_Neu.AddRange(retValue);

                        // Example: status 5B, length 02 and data 01 02 sum to 0x60, so the
                        // expected checksum is 0xA0.
                        byte calculatedChecksum = this.getChecksum(received_Neu.ToArray());


                        if (checksum == calculatedChecksum)
                        {
                            return retValue;
                        }
                        else
                        {

                            //OldSchool Debugging to string
                            string data = "";
                            for (int i = 0; i < retValue.Length; i++)
                            {
                                data = data + string.Format("{0:X2}", retValue[i]) + " ";
                            }

                            data = data + "Checksum: " + string.Format("{0:X2}", checksum) + " ";
                            data = data + "Calculated Checksum: " + string.Format("{0:X2}", calculatedChecksum) + " ";


                            throw new CommandException("Checksum of InquiryCommand response is incorrect. answer was " + data, this.sendData[0], this.sendData, this.Description);
                        }
                    }

                    // Reached only when the checksum byte is 0. A computed checksum can itself be
                    // 0, as when the covered bytes total 0x200, so such replies also pass without
                    // comparison.
                    return retValue;
                }
                else
                {

                    throw new CommandUnexpectedResponseException(sendData[0], this.sendData, received, Description);
                }

        }

        /// <summary>
        /// Computes a two's-complement checksum, the byte that brings the total of all covered
        /// bytes up to a multiple of 256. A sum that is already a multiple of 256 gives 0x100,
        /// which the byte cast turns into 0.
        /// </summary>
        private byte getChecksum(byte[] data)
        {
            int sum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                sum = sum + data[i];
            }

            byte checkSum = (byte)(0x100 - sum % 0x100);

            // Command.Debug is static and is set by the command factories, so this logging follows
            // whichever factory set it last.
            if (Command.Debug)
            {
                Console.WriteLine("Checksum of " + BitConverter.ToString(data) + " is " + BitConverter.ToString(new byte[] { checkSum }) + " ??");
            }

            return checkSum;
        }

    }
}
