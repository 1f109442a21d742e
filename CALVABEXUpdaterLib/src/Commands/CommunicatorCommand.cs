/*
 * Closes, reconfigures and optionally reopens a communication port as one step in a command list.
 * execute first closes the port if it is open. Then, for a SerialComPort only, it applies a
 * non-zero baud rate and read timeout to the underlying SerialPort, and it reopens the port when
 * open is true. A zero rate or timeout leaves that setting as it was, so a later step can change
 * only the rate and keep an earlier timeout. Out-of-range settings, and an
 * InvalidOperationException from open, become CommandExceptions with code 0xFF and data {0xFF}.
 */
using System;
using System.IO.Ports;
using CALVABEX.UpdaterLib.Communication;
using CALVABEX.UpdaterLib.Exceptions;

namespace CALVABEX.UpdaterLib.Commands
{
    class CommunicatorCommand : Command
    {
        private int baudrate;
        private bool open;
        private int timeout;
        private CommunicationPort communicationPort;

        /// <param name="open">true to open, false to close</param>
        /// <param name="description">The description for the error message</param>
        public CommunicatorCommand(bool open, CommunicationPort communicationPort, string description)
            : base(description)
        {
            this.open = open;
            this.communicationPort = communicationPort;
            this.baudrate = 0;
            this.timeout = 0;
        }

        public CommunicatorCommand(int baudrate, bool open, CommunicationPort communicationPort, string description)
            : base(description)
        {
            this.open = open;
            this.communicationPort = communicationPort;
            this.baudrate = baudrate;
            this.timeout = 0;
        }

        public CommunicatorCommand(int baudrate, bool open, int timeout, CommunicationPort communicationPort, string description)
            : base(description)
        {
            this.open = open;
            this.baudrate = baudrate;
            this.timeout = timeout;
            this.communicationPort = communicationPort;
        }


        public override byte[] execute()
        {
            // Closing first means the settings below are applied to a closed port. With open set
            // to false and no rate or timeout, this close is the whole effect of the step.
            if (this.communicationPort.IsOpen)
            {
                this.communicationPort.close();
            }

            if (communicationPort is SerialComPort)
            {
                SerialPort serialPort = ((SerialComPort)communicationPort).Port;

                if (baudrate != 0)
                {
                    try
                    {
                        // SerialPort rejects a rate of zero or less with
                        // ArgumentOutOfRangeException, so only a negative value reaches the catch
                        // here, because zero skips this block.
                        serialPort.BaudRate = this.baudrate;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        throw new CommandException("can not set the baudrate of " + serialPort.PortName + " to " + this.baudrate, 0xFF, new byte[] { 0xFF }, Description);
                    }
                }

                if (timeout != 0)
                {
                    try
                    {
                        // Negative timeouts other than SerialPort.InfiniteTimeout (-1) are
                        // rejected with ArgumentOutOfRangeException. The value is in milliseconds.
                        serialPort.ReadTimeout = this.timeout;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        throw new CommandException("can not set the readtimeout of " + serialPort.PortName + " to " + this.timeout, 0xFF, new byte[] { 0xFF }, Description);
                    }
                }

            }

            if (this.open)
            {
                try
                {
                    this.communicationPort.open();
                }
                catch (InvalidOperationException)
                {
                    throw new CommandException("can not open communicationPort. is it open?", 0xFF, new byte[] { 0xFF }, Description);
                }
            }

            // Returns an empty array rather than null, since the step reads no data.
            return new byte[] { };
        }

    }
}
