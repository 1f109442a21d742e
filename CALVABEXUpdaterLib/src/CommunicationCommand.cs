/*
 * The base for commands that talk to the device. A subclass sets sendData in its constructor and
 * calls base.execute to write it, then reads each reply byte through receiveOneByte. Both steps
 * turn a TimeoutException into CommandTimeoutException and any other error into CommandException,
 * each carrying the first frame byte, the frame and the description, so the executor can report
 * them.
 */
using System;
using System.Text;
using System.IO.Ports;

using CALVABEX.UpdaterLib.Exceptions;
using CALVABEX.UpdaterLib.Communication;

namespace CALVABEX.UpdaterLib
{
    public abstract class CommunicationCommand : Command
    {
        protected const int delay = 5; // delay in ms after each communication read in order to let the mcu handle its requests.
        protected CommunicationPort communicationPort;
        /// <summary>
        /// Must be set to a non-empty frame by the subclass before execute, because every error
        /// report reads sendData[0].
        /// </summary>
        protected byte[] sendData;
        public CommunicationCommand(CommunicationPort communicationPort, String description) : base(description)
        {
            this.communicationPort = communicationPort;
        }

        public override byte[] execute()
        {
            try
            {
                this.communicationPort.write(this.sendData);
            }
            catch (TimeoutException)
            {
                // Only TimeoutException becomes a timeout; every other write failure falls through
                // to the next catch.
                throw new CommandTimeoutException(this.sendData[0], this.sendData, Description);
            }
            catch (Exception e)
            {
                throw new CommandException("exception while writing to the communication port: " + e.Message,
                    this.sendData[0], this.sendData, Description);
            }

            if (Debug)
            {
                Console.Write("--> ");
                for (int i = 0; i < this.sendData.Length; i++)
                {
                    Console.Write(String.Format("{0:X2}", this.sendData[i]) + " ");
                }
                // ASCII decoding shows bytes above 0x7F as '?', so this text only helps for
                // printable commands.
                Console.Write("(" + Encoding.ASCII.GetString(this.sendData) + ")");
                Console.WriteLine();
            }
            // Subclasses ignore this one-byte result and return their own.
            return new byte[1];

        }

        protected byte receiveOneByte()
        {
            try
            {
                byte aByte = this.communicationPort.readOneByte();
                if (Debug)
                {
                    Console.WriteLine("<-- " + String.Format("{0:X2}", aByte) + "  (" + Encoding.ASCII.GetString(new byte[] { aByte }) + ")");
                }
                return aByte;
            }
            catch (TimeoutException)
            {
                // A read timeout is reported against the frame that was just sent.
                throw new CommandTimeoutException(this.sendData[0], this.sendData, Description);
            }
            catch (Exception e)
            {
                throw new CommandException("Unexpected error occurred when it was reading the communication port: " + e.Message,
                    this.sendData[0], this.sendData, Description);
            }
        }
        /// <summary>
        /// The executor reads this as the request that goes with received information.
        /// </summary>
        public byte[] SendData { get { return this.sendData; } }
    }
}
