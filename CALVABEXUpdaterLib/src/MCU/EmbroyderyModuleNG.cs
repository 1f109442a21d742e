/*
 * Builds the update and information command sequences and error texts for EmbroyderyModuleNG. Both
 * sequences start at 19200 baud with an 800 ms timeout and send the same handshake of three 0x00
 * bytes followed by 0x55. The update sequence then selects device, clock mode and a new bit rate,
 * switches the port to 57600 baud and tests the new rate. It enters programming, writes the
 * firmware in 128-byte blocks, ends the program section, compares the device checksum with the
 * file sum and closes the port. The port switch sits between the bit-rate command, sent at 19200,
 * and the test byte, sent at 57600.
 */
using System.Collections.Generic;
using System.Text;
using CALVABEX.UpdaterLib.Communication;
using CALVABEX.UpdaterLib.Commands;

namespace CALVABEX.UpdaterLib.MCU
{
    class EmbroyderyModuleNG : CommandFactory
    {
        private Dictionary<byte, string> errorCodes;
        private byte[] firmwareData;
        private CommunicationPort communicationPort;

        /// <summary>
        /// Creates Class to communicate with the embroidery module
        /// </summary>
        /// <param name="firmwareData">The firmwaredata to download to the embroidery module</param>
        /// <param name="communicationPort">The CommunicationPort for the communication</param>
        public EmbroyderyModuleNG(byte[] firmwareData, CommunicationPort communicationPort)
        {
            this.communicationPort = communicationPort;
            this.errorCodes = new Dictionary<byte, string>();
            this.firmwareData = firmwareData;
            this.fillErrorList();
        }

        public override Command[] getMCUUpdateCommands()
        {
            List<Command> commandlist = new List<Command>();

            // Closes the port if it is open, sets 19200 baud and an 800 ms timeout, then reopens
            // it. The sequence therefore starts from a known rate even when an earlier run left
            // the port at 57600.
            commandlist.Add(new CommunicatorCommand(19200, true, 800, this.communicationPort, "opening serialport"));

            commandlist.Add(new SimpleCommand(0x00, 0xFF, 0xFF, this.communicationPort, "ajusting baudrate"));
            commandlist.Add(new SimpleCommand(0x00, 0xFF, 0xFF, this.communicationPort, "ajusting baudrate"));
            commandlist.Add(new SimpleCommand(0x00, 0x00, 0xFF, this.communicationPort, "ajusting baudrate with return value"));
            commandlist.Add(new SimpleCommand(0x55, 0xE6, 0xFF, this.communicationPort, "enabling bootmode"));

            commandlist.Add(new DynamicCommand(0x10, new byte[] { 0x31, 0x69, 0x35, 0x31 }, 0x06, 0x90, this.communicationPort, "selecting device"));

            commandlist.Add(new DynamicCommand(0x11, new byte[] { 0x00 }, 0x06, 0x91, this.communicationPort, "selecting clockmode"));

            commandlist.Add(new DynamicCommand(0x3F, new byte[] { 0x02, 0x40, 0x04, 0x52, 0x02, 0x01, 0x01 }, 0x06, 0xBF, this.communicationPort, "selecting new bitrate"));

            // No timeout is given, so the 800 ms from the first step stays in force. The port is
            // closed, set to 57600 and reopened.
            commandlist.Add(new CommunicatorCommand(57600, true, this.communicationPort, "setting baudrate of serialport "));

            commandlist.Add(new SimpleCommand(0x06, 0x06, 0xFF, this.communicationPort, "testing new bitrate"));

            commandlist.Add(new SimpleCommand(0x40, 2000, 0x06, 0xC0, this.communicationPort, "entering programming mode"));

            commandlist.Add(new SimpleCommand(0x43, 0x06, 0xC3, this.communicationPort, "enering user mat programming"));

            // Blocks start at 0, 128, 256 and so on. A last block that the firmware does not fill
            // keeps zeros after its end, which leave the sum unchanged.
            for (int address = 0; address < this.firmwareData.Length; address += 128)
            {
                // A new array is made on each pass, so each ProgrammerCommand holds its own block.
                byte[] block = new byte[128];
                // Example: 300 firmware bytes give blocks at 0, 128 and 256. The last block copies
                // bytes 256 to 299 and leaves 84 zeros.
                for (int i = address; i < address + 128 && i < this.firmwareData.Length; i++)
                {
                    block[i - address] = this.firmwareData[i];
                }
                commandlist.Add(new ProgrammerCommand(0x50, address, block, 0x06, 0xD0, this.communicationPort, "programming mcu"));
            }

            // A plain int sum of every firmware byte with no wrap to a byte; for bytes FF 01 it is
            // 256. Empty firmware adds no blocks and gives a sum of 0.
            int checksum = 0;
            for (int i = 0; i < this.firmwareData.Length; i++)
            {
                checksum += this.firmwareData[i];
            }

            commandlist.Add(new ProgrammerCommand(0x50, -1, new byte[] { }, 0x06, 0xD0, this.communicationPort, "stopping program section"));

            // This inquiry is not added to the list on its own; it is handed to
            // ChecksumTesterCommand together with the file sum.
            InquiryCommand checksumInquiry = new InquiryCommand(0x4B, 0x5B, 0xFF, this.communicationPort, "getting checksum of mcu program");
            commandlist.Add(new ChecksumTesterCommand(checksumInquiry, checksum, "checking sums of mcu and data file"));

            // With open set to false and no rate or timeout, this only closes the port. The port
            // stays set to 57600 until the first step of the next sequence resets it.
            commandlist.Add(new CommunicatorCommand(false, this.communicationPort, "closing serialport"));

            return commandlist.ToArray();
        }

        public override Command[] getMCUInformationCommands()
        {
            List<Command> commandlist = new List<Command>();

            // Same opening step and handshake as the update sequence, then one inquiry and a
            // close. The bit rate never changes, so everything runs at 19200.
            commandlist.Add(new CommunicatorCommand(19200, true, 800, this.communicationPort, "opening serialport"));
            commandlist.Add(new SimpleCommand(0x00, 0xFF, 0xFF, this.communicationPort, "ajusting baudrate"));
            commandlist.Add(new SimpleCommand(0x00, 0xFF, 0xFF, this.communicationPort, "ajusting baudrate"));
            commandlist.Add(new SimpleCommand(0x00, 0x00, 0xFF, this.communicationPort, "ajusting baudrate with return value"));
            commandlist.Add(new SimpleCommand(0x55, 0xE6, 0xFF, this.communicationPort, "enabling bootmode"));
            commandlist.Add(new InquiryCommand(0x20, 0x30, 0xFF, this.communicationPort, "getting supported devices"));
            commandlist.Add(new CommunicatorCommand(false, this.communicationPort, "closing serialport"));

            return commandlist.ToArray();
        }

        #region error strings
        public override string getMCUErrorString(byte errorcode)
        {
            string value;
            if (this.errorCodes.TryGetValue(errorcode, out value))
            {
                return value;
            }

            // Unlisted codes come back in decimal, so 0x90 gives "144 unknown error".
            return errorcode.ToString() + " unknown error";
        }

        /// <summary>
        /// Adds to the dictionary that the constructor creates, so it must run after that
        /// assignment. Dictionary.Add throws on a repeated key, so it must also run only once.
        /// </summary>
        private void fillErrorList()
        {
            this.errorCodes.Add(0x11, "Sum Check Error");
            this.errorCodes.Add(0x12, "Program Size Error");
            this.errorCodes.Add(0x21, "Device Code Mismatch Error");
            this.errorCodes.Add(0x22, "Clock Mode Mismath Error");
            this.errorCodes.Add(0x24, "Bit Rate Selection Error");
            this.errorCodes.Add(0x25, "Input Frequency Error");
            this.errorCodes.Add(0x26, "Multiplication Ratio Error");
            this.errorCodes.Add(0x27, "Operating Frequency Error");
            this.errorCodes.Add(0x29, "Block Number Error");
            this.errorCodes.Add(0x2A, "Address Error");
            this.errorCodes.Add(0x2B, "Data Length Error");
            this.errorCodes.Add(0x51, "Erasure Error");
            this.errorCodes.Add(0x52, "Erasure Incomplete Error");
            this.errorCodes.Add(0x53, "Programming Error");
            this.errorCodes.Add(0x54, "Selection Processing Error");
            this.errorCodes.Add(0x80, "Command Error");
            this.errorCodes.Add(0xFF, "Bit-Rate-Adjustment Confirmation Error");
        }
        #endregion

        public override string[] translateMCUInformation(byte[] request, byte[] information)
        {
            string[] result = new string[2];

            // Every request gets the same label; only the reply text differs.
            result[0] = "Unknown request";
            result[1] = ASCIIEncoding.ASCII.GetString(information);

            return result;
        }
    }
}
