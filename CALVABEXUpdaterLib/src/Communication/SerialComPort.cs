/*
 * A CommunicationPort over System.IO.Ports.SerialPort: it writes whole frames, reads one byte per
 * call, and opens or closes only when needed.
 */
using System;

using System.IO.Ports;

namespace CALVABEX.UpdaterLib.Communication
{
    class SerialComPort : CommunicationPort
    {
        SerialPort serialPort;

        public SerialComPort(String portName, String deviceName) :
            base(deviceName)
        {
            // Only the port name is set, so the SerialPort defaults apply. Callers can change the
            // settings through Port before opening.
            this.serialPort = new SerialPort(portName);
        }

        public override void write(byte[] sendData)
        {
            this.serialPort.Write(sendData, 0, sendData.Length);
        }

        public override byte readOneByte()
        {
            byte[] readBuffer = new byte[1];
            // Read waits for data until ReadTimeout, whose SerialPort default is infinite. A
            // timeout throws TimeoutException, which CommunicationCommand turns into
            // CommandTimeoutException.
            int len = this.serialPort.Read(readBuffer, 0, 1);
            if (len == 1)
            {
                return readBuffer[0];
            }
            else
            {
                // A read of zero bytes gives 0xFE instead of throwing.
                return 0xFE;
            }
        }

        public override void open()
        {
            // Open is skipped when the port is already open, so open may be called more than once.
            if (!this.serialPort.IsOpen)
            {
                this.serialPort.Open();
            }
        }

        public override void close()
        {
            if (serialPort.IsOpen)
            {
                this.serialPort.Close();
            }
        }

        public SerialPort Port { get { return serialPort; } }

        public override bool IsOpen { get { return this.serialPort.IsOpen; } }
    }
}
