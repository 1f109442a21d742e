// Part of the device stand-ins (see Program.cs): no device is attached here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Devices
{
    /// <summary>
    /// The boot MCU: bit-rate adjustment, the checked setting frames, programming blocks it
    /// stores, and the sum and device inquiries.
    /// </summary>
    class Renesas
    {
        private Line line;
        private string deviceCode;
        private string productName;
        private Dictionary<int, byte[]> programmed = new Dictionary<int, byte[]>();

        public Renesas(Line line, string deviceCode, string productName)
        {
            this.line = line;
            this.deviceCode = deviceCode;
            this.productName = productName;
        }

        public void Run()
        {
            bool adjusted = false;
            while (true)
            {
                byte command = line.Read();
                if (command == 0x00)
                {
                    // The host sends several 0x00 and reads one answer.
                    if (!adjusted)
                    {
                        Line.Log("0x00 bit rate adjusted");
                        line.Write(0x00);
                    }
                    adjusted = true;
                    continue;
                }
                adjusted = false;
                switch (command)
                {
                    case 0x55:
                        Line.Log("0x55 boot mode");
                        line.Write(0xE6);
                        break;
                    case 0x10:
                    case 0x11:
                    case 0x3F:
                        setting(command);
                        break;
                    case 0x06:
                    case 0x40:
                    case 0x43:
                    case 0x4C:
                    case 0x4D:
                        Line.Log(string.Format("0x{0:X2} acknowledged", command));
                        line.Write(0x06);
                        break;
                    case 0x50:
                        program();
                        break;
                    case 0x4B:
                        int sum = Line.Sum(programmed.Values.SelectMany(block => block));
                        Line.Log("0x4B sum " + sum);
                        answer(0x5B, new byte[] { (byte)(sum >> 24), (byte)(sum >> 16), (byte)(sum >> 8), (byte)sum });
                        break;
                    case 0x20:
                        Line.Log("0x20 supported device " + deviceCode + " " + productName);
                        List<byte> devices = new List<byte> { 1, (byte)(deviceCode.Length + productName.Length) };
                        devices.AddRange(Encoding.ASCII.GetBytes(deviceCode + productName));
                        answer(0x30, devices.ToArray());
                        break;
                    default:
                        Line.Log(string.Format("0x{0:X2} unknown", command));
                        break;
                }
            }
        }

        /// <summary>
        /// [cmd, len, data, sum]: the device code must be this device's.
        /// </summary>
        private void setting(byte command)
        {
            byte length = line.Read();
            byte[] data = line.Read(length);
            byte sum = line.Read();
            if ((command + length + Line.Sum(data) + sum) % 0x100 != 0)
            {
                Line.Log(string.Format("0x{0:X2} sum error", command));
                line.Write((byte)(command | 0x80), 0x11);
            }
            else if (command == 0x10 && Encoding.ASCII.GetString(data) != deviceCode)
            {
                Line.Log("0x10 device code mismatch: " + Encoding.ASCII.GetString(data));
                line.Write(0x90, 0x21);
            }
            else
            {
                Line.Log(string.Format("0x{0:X2} setting {1}", command, BitConverter.ToString(data)));
                line.Write(0x06);
            }
        }

        /// <summary>
        /// 0x50, address, data, sum: the data are all that the host sent before it waits.
        /// Address 0xFFFFFFFF with no data ends programming.
        /// </summary>
        private void program()
        {
            List<byte> frame = line.ReadUntilQuiet(100);
            if (frame.Count < 5 || (0x50 + Line.Sum(frame)) % 0x100 != 0)
            {
                Line.Log("0x50 sum error");
                line.Write(0xD0, 0x11);
                return;
            }
            int address = (frame[0] << 24) + (frame[1] << 16) + (frame[2] << 8) + frame[3];
            if (address == -1)
            {
                Line.Log("0x50 programming ended");
            }
            else
            {
                programmed[address] = frame.GetRange(4, frame.Count - 5).ToArray();
                Line.Log(string.Format("0x50 programmed {0} bytes at 0x{1:X8}", frame.Count - 5, address));
            }
            line.Write(0x06);
        }

        /// <summary>
        /// [response, size, data, checksum], the checksum making the whole sum 0.
        /// </summary>
        private void answer(byte response, byte[] data)
        {
            List<byte> frame = new List<byte> { response, (byte)data.Length };
            frame.AddRange(data);
            frame.Add((byte)(0x100 - Line.Sum(frame) % 0x100));
            line.Write(frame.ToArray());
        }
    }
}
