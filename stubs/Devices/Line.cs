// Part of the device stand-ins (see Program.cs): no device is attached here.
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Devices
{
    /// <summary>
    /// The device's end of the serial line. Reads wait for the host; every command handled is
    /// told on the console.
    /// </summary>
    class Line
    {
        private SerialPort port;

        public Line(string path)
        {
            port = new SerialPort(path, 19200);
            port.Open();
        }

        public byte Read()
        {
            port.ReadTimeout = SerialPort.InfiniteTimeout;
            int value;
            while ((value = port.ReadByte()) < 0)
            {
            }
            return (byte)value;
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = Read();
            }
            return bytes;
        }

        /// <summary>
        /// Reads what the host sent in one go: every byte up to a pause of quietMs.
        /// </summary>
        public List<byte> ReadUntilQuiet(int quietMs)
        {
            List<byte> bytes = new List<byte>();
            port.ReadTimeout = quietMs;
            try
            {
                while (true)
                {
                    bytes.Add((byte)port.ReadByte());
                }
            }
            catch (TimeoutException)
            {
            }
            return bytes;
        }

        public void Write(params byte[] bytes)
        {
            port.Write(bytes, 0, bytes.Length);
        }

        public static void Log(string text)
        {
            Console.WriteLine(text);
        }

        public static int Sum(IEnumerable<byte> bytes)
        {
            int sum = 0;
            foreach (byte b in bytes)
            {
                sum += b;
            }
            return sum;
        }

        public static byte Xor(IList<byte> bytes, int count)
        {
            byte xor = 0;
            for (int i = 0; i < count; i++)
            {
                xor ^= bytes[i];
            }
            return xor;
        }
    }
}
