/*
 * Builds command sequences and error texts for one device type. Both sequences first close and
 * reopen the serial port at 19200 baud with an 800 ms read timeout, then send the same select-mode
 * byte. The update sequence ends after connecting. The information sequence asks for a version,
 * connects, and then requests bootloader, hardware and application revisions. Neither sequence
 * closes the port; any later CommunicatorCommand closes it first. translateMCUInformation labels
 * each reply by its request byte.
 */
using System.Collections.Generic;
using System.Text;
using CALVABEX.UpdaterLib.Communication;
using CALVABEX.UpdaterLib.Commands;

namespace CALVABEX.UpdaterLib.MCU
{
    class Bsr : CommandFactory
    {
        private Dictionary<byte, string> errorCodes;
        private byte[] firmwareData;
        private CommunicationPort communicationPort;
       
        /// <summary>
        /// To interact with Calvabex Servicing Ressource
        /// </summary>
        /// <param name="firmwareData">The firmwaredata to download to the sewing computer</param>
        /// <param name="communicationPort">The CommunicationPort to communicate with the sewing computer</param>
        public Bsr(byte[] firmwareData, CommunicationPort communicationPort)
        {
            this.communicationPort = communicationPort;
            this.errorCodes = new Dictionary<byte, string>();
            this.firmwareData = firmwareData;
            fillErrorList();
        }



        private void fillErrorList()
        {
            this.errorCodes = new Dictionary<byte, string>();
            // Only code 0x70 has a text; every other code takes the fallback in getMCUErrorString.
            this.errorCodes.Add(0x70, "Sewing computer is already in bsr mode. please restart the sewing computer and start the process again");
        }

        #region update commands
        public override Command[] getMCUUpdateCommands()
        {
            // Command.Debug is static and is set when the list is built, not when it runs. A
            // factory that builds its list later can therefore change it again before these
            // commands execute.
            Command.Debug = true;
            List<Command> commandlist = new List<Command>();


            commandlist.Add(new CommunicatorCommand(19200, true, 800, this.communicationPort, "opening serialport"));

            commandlist.Add(new SimpleCommand(0x4A, 0xFF, 0x00, this.communicationPort, "select mode"));
            commandlist.Add(new InformationRequestCommand(new byte[] { 0x29, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35 }, 0x06, 0, this.communicationPort, "connect to BSR"));

            return commandlist.ToArray();
        }
        #endregion

        #region information comand
        public override Command[] getMCUInformationCommands()
        {
            Command.Debug = true;

            List<Command> commandlist = new List<Command>();

            commandlist.Add(new CommunicatorCommand(19200, true, 800, this.communicationPort, "opening serialport"));

            commandlist.Add(new SimpleCommand(0x4A, 0xFF, 0x00, this.communicationPort, "select mode"));
            commandlist.Add(new InformationRequestCommand(new byte[] { 0x29, 0x33, 0x2A, 0x30, 0x30, 0x30 }, 0x2A, 5, this.communicationPort, "get sewing computer version"));
            commandlist.Add(new MultiByteCommand(new byte[] { 0x29, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35 }, 0xFF, this.communicationPort, "connect to bsr"));
            commandlist.Add(new InformationRequestCommand(new byte[] { 0x42 }, 0x42, 4, this.communicationPort, "get bootloader version"));
            commandlist.Add(new InformationRequestCommand(new byte[] { 0x48 }, 0x48, 4, this.communicationPort, "get hardware version"));
            commandlist.Add(new InformationRequestCommand(new byte[] { 0x45 }, 0x45, 4, this.communicationPort, "get application version"));

            return commandlist.ToArray();
           
        }
        #endregion
        #region error strings
        public override string getMCUErrorString(byte errorcode)
        {
            string value;
            if (this.errorCodes.TryGetValue(errorcode, out value))
            {
                return value;
            }
            // byte.ToString gives decimal, so code 0x12 yields "18 unknown error".
            return errorcode.ToString() + " unknown error";
        }

        public override string[] translateMCUInformation(byte[] request, byte[] information)
        {
            // Element 0 is a label for the request and element 1 is the reply as text.
            string[] result = new string[2];

            // The first request byte is read as a char. 'B', 'E' and 'H' are the ASCII values of
            // the single-byte requests 0x42, 0x45 and 0x48 built in getMCUInformationCommands.
            // Requests starting with 0x29 fall to the default.
            switch ((char)(request[0]))
            {
                case 'B':
                    result[0] = "Bootloader revision";
                    break;

                case 'E':
                    result[0] = "Application revision";
                    break;

                case 'H':
                    result[0] = "Hardware revision";
                    break;

                default:
                    result[0] = "Unknown request";
                    break;

            }

            // ASCII decoding shows any byte above 0x7F as '?'.
            result[1] = ASCIIEncoding.ASCII.GetString(information);

            return result;
        }
        #endregion
    }
}
