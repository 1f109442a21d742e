/*
 * Checks that a device-reported 32-bit checksum equals the one expected for the firmware file. The
 * device's value comes from a wrapped inquiry command.
 */
using System;
using CALVABEX.UpdaterLib.Exceptions;

namespace CALVABEX.UpdaterLib.Commands
{
    class ChecksumTesterCommand : Command
    {
        int checksum;
        InquiryCommand inquiryCommand;

        public ChecksumTesterCommand(InquiryCommand inquiryOfMCU, int checksumTest, String description) : base(description)
        {
            this.checksum = checksumTest;
            this.inquiryCommand = inquiryOfMCU;
        }

        public override byte[] execute()
        {
            byte[] response;
            int checksumMcu;

            response = this.inquiryCommand.execute();
            // The first four reply bytes are read as a big-endian number: 00 01 02 03 gives
            // 0x00010203, which is 66051.
            checksumMcu = (response[0] << 24) + (response[1] << 16) + (response[2] << 8) + (response[3]);
            if (checksumMcu != this.checksum)
            {
                // The exception carries command 255 and send data FF, because this command sends
                // no frame of its own.
                throw new CommandException("checksum error by checking sum of mcu and sum of file. file: " + this.checksum + " mcu: " + checksumMcu,
                    255, new byte[] { 0xFF }, Description);
            }

            // The empty array tells the executor that there is nothing to display.
            return new byte[0];
        }
    }
}
