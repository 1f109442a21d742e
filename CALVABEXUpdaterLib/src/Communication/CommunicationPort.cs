/*
 * A byte transport to the device, with serial and USB implementations chosen through the two
 * static factory methods. Commands write whole frames and read replies one byte at a time. They
 * need open to be called before use.
 */
using System;

using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.IO.Ports;

namespace CALVABEX.UpdaterLib.Communication
{
    public abstract class CommunicationPort
    {
        String deviceName;
        public CommunicationPort(String deviceName)
        {
            this.deviceName = deviceName;
        }

        public static CommunicationPort getSerialComPort(String portName, String deviceName)
        {
            return new SerialComPort(portName, deviceName);
        }

        public static CommunicationPort getUsbPort(int vendorID, int productID, String deviceName)
        {
            // The USB device is looked up in the UsbPort constructor; open reports it if nothing
            // was found.
            return new UsbPort(vendorID, productID, deviceName);
        }

        public String DeviceName { get { return this.deviceName; } }

        public abstract void write(byte[] sendData);
        /// <summary>
        /// Returns one byte per call; every reply is assembled by calling this repeatedly.
        /// </summary>
        public abstract byte readOneByte();
        public abstract void open();
        public abstract void close();
        public abstract bool IsOpen { get; }
    }
}
