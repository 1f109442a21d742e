/*
 * A CommunicationPort over a LibUsbDotNet device found by vendor and product ID. Frames are
 * written to endpoint 1; replies are read from endpoint 2 in transfers of up to 1024 bytes and
 * handed out one byte at a time. readBuffer, recLen and nextRecByte hold the current transfer and
 * the read position. write resets the position, so the first read after each write fetches a new
 * transfer.
 */
using System;

using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace CALVABEX.UpdaterLib.Communication
{
    class UsbPort : CommunicationPort
    {
        UsbDeviceFinder finder;
        UsbDevice usbDevice;

        byte[] readBuffer;
        /// <summary>
        /// Number of bytes the last transfer filled into readBuffer.
        /// </summary>
        int recLen;
        /// <summary>
        /// Index of the next byte to hand out; 0 means a new transfer must be read.
        /// </summary>
        int nextRecByte;

        public UsbPort(int vendorID, int productID, String deviceName) 
            : base(deviceName)
        {
            this.finder = new UsbDeviceFinder(vendorID, productID);
            // If no matching device is found, usbDevice stays null; open then throws "UsbDevice
            // not found".
            this.usbDevice = UsbDevice.OpenUsbDevice(finder); 
        }

        public override void write(byte[] sendData)
        {
            UsbEndpointWriter writer = this.usbDevice.OpenEndpointWriter(WriteEndpointID.Ep01);
            int len;
            // Write waits up to 2000 ms. Any failure throws a plain Exception with the library's
            // last error text, which CommunicationCommand wraps as a CommandException, not as a
            // timeout.
            ErrorCode ec = writer.Write(sendData, 2000, out len);
            if (ec != ErrorCode.Success)
            {
                throw new Exception(UsbDevice.LastErrorString);
            }
            // Discards any bytes left from the previous reply, so the next readOneByte starts a
            // fresh transfer.
            this.nextRecByte = 0;
        }

        void readAllBytes()
        {
            UsbEndpointReader reader = this.usbDevice.OpenEndpointReader(ReadEndpointID.Ep02);
            // Each transfer gets a new 1024-byte buffer and a 600 ms timeout. A failed or
            // timed-out read arrives as an error code and is thrown as a plain Exception, as is a
            // transfer of zero bytes.
            this.readBuffer = new byte[0x400];
            this.nextRecByte = 0;
            ErrorCode ec = reader.Read(this.readBuffer, 600, out this.recLen);
            if (ec != ErrorCode.Success)
            {
                throw new Exception( "USB Errorcode: " + ec.ToString());
            }
            if (this.recLen == 0)
            {
                throw new Exception("No bytes received");
            }
        }

        public override byte readOneByte()
        {
            // A command's answer may come in several transfers: read on where one ends.
            if (this.nextRecByte == 0 || this.nextRecByte == this.recLen)
            {
                this.readAllBytes();
            }
            // Example: a 3-byte transfer gives recLen 3; after bytes 0, 1 and 2, nextRecByte
            // equals 3, so the next call reads a new transfer.
            byte result = this.readBuffer[this.nextRecByte];
            this.nextRecByte++;
            return result;
        }



        public override void open()
        {
            if (this.usbDevice == null)
            {
                throw new Exception("UsbDevice not found");
            }
            if (!this.usbDevice.IsOpen)
            {
                this.usbDevice.Open();
            }
            IUsbDevice wholeUsbDevice = this.usbDevice as IUsbDevice;
            if (!ReferenceEquals(wholeUsbDevice, null))
            {
                // This is a "whole" USB device. Before it can be used, 
                // the desired configuration and interface must be selected.

                // Select config #1
                wholeUsbDevice.SetConfiguration( 1);

                // Claim interface #0.
                wholeUsbDevice.ClaimInterface(0);
            }
        }

        public override void close()
        {
            // IsOpen also checks for a null device, so close does nothing when no device was
            // found.
            if (this.IsOpen)
            {
                this.usbDevice.Close();
            }
        }

        /// <summary>
        /// False when no device was found, instead of throwing.
        /// </summary>
        public override bool IsOpen { get { return this.usbDevice != null && this.usbDevice.IsOpen; } }
    }
}
