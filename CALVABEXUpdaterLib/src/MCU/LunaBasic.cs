/*
 * Builds the update and information command sequences and error texts for LunaBasic. Its port
 * steps carry no baud rate or timeout, so the port is only closed and reopened with whatever
 * settings it already has. The update sequence enters boot mode, selects device, clock mode and
 * bit rate, and tests the rate without reconfiguring the port. It then enters programming, runs
 * two blank checks, writes the firmware in 1024-byte blocks, ends the program section, compares
 * the device checksum with the file sum and closes the port.
 */
using System.Collections.Generic;
using System.Text;
using CALVABEX.UpdaterLib.Communication;
using CALVABEX.UpdaterLib.Commands;

namespace CALVABEX.UpdaterLib.MCU
{
    class LunaBasic : CommandFactory
    {
        private Dictionary<byte, string> errorCodes;
        private byte[] firmwareData;
        private CommunicationPort communicationPort;
        
        /// <summary>
        /// Creates a java mcu object for java mcus
        /// </summary>
        /// <param name="firmwareData">The firmware data</param>
        /// <param name="communicationPort">The CommunicationPort for communication</param>
        public LunaBasic(byte[] firmwareData, CommunicationPort communicationPort)
        {
            this.communicationPort = communicationPort;
            this.errorCodes = new Dictionary<byte, string>();
            this.firmwareData = firmwareData;
            this.fillErrorList();
        }

        public override Command[] getMCUUpdateCommands()
        {

            // Debug is static. Setting it to false turns off InquiryCommand's checksum logging for
            // every command run afterwards, until another factory sets it again.
            Command.Debug = false;

            List<Command> commandlist = new List<Command>();

            // A baud rate and timeout of 0 skip the SerialPort settings, so this step only closes
            // the port if it is open and then reopens it.
            commandlist.Add(new CommunicatorCommand(true, this.communicationPort, "opening usb port"));

            commandlist.Add(new SimpleCommand(0x55, 0xE6, 0xFF, this.communicationPort, "entering boot mode"));

            commandlist.Add(new DynamicCommand(0x10, new byte[] { 0x34, 0x43, 0x30, 0x31 }, 0x06, 0x90, this.communicationPort, "selecting device"));

            commandlist.Add(new DynamicCommand(0x11, new byte[] { 0x00 }, 0x06, 0x91, this.communicationPort, "selecting clockmode"));

            // Unlike EmbroyderyModuleNG, no CommunicatorCommand follows the bit-rate step, so the
            // 0x06 test runs at the port's unchanged rate.
            commandlist.Add(new DynamicCommand(0x3F, new byte[] { 0x00, 0x00, 0x04, 0xB0, 0x02, 0x04, 0x02 }, 0x06, 0xBF, this.communicationPort, "selecting new bitrate"));

            commandlist.Add(new SimpleCommand(0x06, 0x06, 0xFF, this.communicationPort, "testing new bitrate"));

            // Passes 8000 here, where EmbroyderyModuleNG passes 2000 for the same 0x40 step.
            commandlist.Add(new SimpleCommand(0x40, 8000, 0x06, 0xC0, this.communicationPort, "entering programming mode"));

            commandlist.Add(new SimpleCommand(0x4C, 0x06, 0xCC, this.communicationPort, "checking user boot mat blank"));

            commandlist.Add(new SimpleCommand(0x4D, 0x06, 0xCD, this.communicationPort, "checking user mat blank"));
            
            commandlist.Add(new SimpleCommand(0x43, 0x06, 0xC3, this.communicationPort, "enering user mat programming"));

            // A last block that the firmware does not fill keeps zeros after its end, which leave
            // the sum unchanged.
            for (int address = 0; address < this.firmwareData.Length; address += 1024)
            {
                byte[] block = new byte[1024];
                // Example: 2500 firmware bytes give blocks at 0, 1024 and 2048. The last block
                // copies 452 bytes and leaves 572 zeros.
                for (int i = address; i < address + 1024 && i < this.firmwareData.Length; i++)
                {
                    block[i - address] = this.firmwareData[i];
                }
                commandlist.Add(new ProgrammerCommand(0x50, address, block, 0x06, 0xD0, this.communicationPort, "programming mcu"));
            }

            // A plain int sum of all firmware bytes, handed to ChecksumTesterCommand below. Empty
            // firmware gives no blocks and a sum of 0.
            int checksum = 0;
            for (int i = 0; i < this.firmwareData.Length; i++)
            {
                checksum += this.firmwareData[i];
            }

            commandlist.Add(new ProgrammerCommand(0x50, -1, new byte[] { }, 0x06, 0xD0, this.communicationPort, "stopping program section"));

            // This InquiryCommand goes into ChecksumTesterCommand instead of into the list on its
            // own.
            InquiryCommand checksumInquiry = new InquiryCommand(0x4B, 0x5B, 0xFF, this.communicationPort, "getting checksum of mcu program");
            commandlist.Add(new ChecksumTesterCommand(checksumInquiry, checksum, "checking sums of mcu and data file"));

            // Closes the port without reopening it, because open is false.
            commandlist.Add(new CommunicatorCommand(false, this.communicationPort, "closing usb port"));


            return commandlist.ToArray();

        }


        public override Command[] getMCUInformationCommands()
        {
            List<Command> commandlist = new List<Command>();

            // Same boot entry as the update sequence, followed by one inquiry. Command.Debug is
            // not set here, so it keeps whatever value was set last.
            commandlist.Add(new CommunicatorCommand(true, this.communicationPort, "opening usb port"));
            commandlist.Add(new SimpleCommand(0x55, 0xE6, 0xFF, this.communicationPort, "entering boot mode"));
            commandlist.Add(new InquiryCommand(0x20, 0x30, 0xFF, this.communicationPort, "getting supported devices"));
            commandlist.Add(new CommunicatorCommand(false, this.communicationPort, "closing usb port"));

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

        public override string[] translateMCUInformation(byte[] request, byte[] information)
        {
            string[] result = new string[2];
            // The label is the same for every request; only the reply text varies, and bytes above
            // 0x7F show as '?'.
            result[0] = "Unknown request";


            result[1] = ASCIIEncoding.ASCII.GetString(information);

            return result;
        }

        /// <summary>
        /// Adds to the dictionary that the constructor creates, so it must run after that
        /// assignment. Add throws on a repeated key, so it must also run only once. The table holds
        /// the same codes and texts as EmbroyderyModuleNG's.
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
    }
}
