using System;
using System.IO.Ports;
using System.Threading;

namespace CALVABEX.SerialCommunication
{
    /// <summary>
    /// One exchange on the caller's serial port: command is written as it is, and the answer
    /// fills recBuffer. A missing answer throws TimeoutException, any other port failure
    /// SerialpacketException.
    /// </summary>
    public class Serialpacket
    {
        public byte[] command;
        public byte[] recBuffer;
        private SerialPort serialPort;

        public Serialpacket(SerialPort serialPort)
        {
            this.serialPort = serialPort;
        }

        public void Send()
        {
            try
            {
                serialPort.Write(command, 0, command.Length);
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SerialpacketException(e.Message);
            }
        }

        /// <summary>
        /// Fills recBuffer, each read waiting up to the port's ReadTimeout.
        /// </summary>
        public void Receive()
        {
            try
            {
                int received = 0;
                while (received < recBuffer.Length)
                {
                    received += serialPort.Read(recBuffer, received, recBuffer.Length - received);
                }
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SerialpacketException(e.Message);
            }
        }

        /// <summary>
        /// Fills recBuffer within the given seconds and returns the number of bytes received.
        /// </summary>
        public int Receive(int seconds)
        {
            int received = 0;
            DateTime end = DateTime.Now.AddSeconds(seconds);
            try
            {
                while (received < recBuffer.Length && DateTime.Now < end)
                {
                    if (serialPort.BytesToRead > 0)
                    {
                        received += serialPort.Read(recBuffer, received, recBuffer.Length - received);
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
            }
            catch (Exception e)
            {
                throw new SerialpacketException(e.Message);
            }
            if (received == 0 && recBuffer.Length > 0)
            {
                throw new TimeoutException();
            }
            return received;
        }
    }
}
