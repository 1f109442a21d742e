// Part of the device stand-ins (see Program.cs): no device is attached here.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Devices
{
    /// <summary>
    /// The embroidery module: firmware download after its handshake, axis runs and sensor tests
    /// behind a status byte, EEPROM parameters and OM01 frames.
    /// </summary>
    class Emb
    {
        private const byte Ready = 0x40, XSensorBroken = 0x20, YSensorBroken = 0x10;

        private Line line;
        private int hoopCode;
        private byte brokenSensors = 0;
        private bool running = false;
        private bool downloadAsked = false;
        /// <summary>
        /// Parameters are kept only in this dictionary and start zero-filled, so in this stub a
        /// value written with 'H' is lost when the program stops, unlike an EEPROM, which keeps its
        /// contents without power.
        /// </summary>
        private Dictionary<byte, byte[]> eeprom = new Dictionary<byte, byte[]>();

        public Emb(Line line, int hoopCode, string brokenSensor)
        {
            this.line = line;
            this.hoopCode = hoopCode;
            if (brokenSensor == "X")
            {
                brokenSensors = XSensorBroken;
            }
            if (brokenSensor == "Y")
            {
                brokenSensors = YSensorBroken;
            }
            byte[] codes = { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x41, 0x42, 0x43, 0x44, 0x45, 0x46 };
            int[] lengths = { 10, 8, 10, 10, 14, 5, 5, 4, 4, 1, 1, 1, 8, 16, 16 };
            for (int i = 0; i < codes.Length; i++)
            {
                eeprom[codes[i]] = new byte[lengths[i]];
            }
            // 'E' 0x42 is also how the host asks for the download, answered with 'O'.
            eeprom[0x42] = new byte[] { (byte)'O' };
        }

        public void Run()
        {
            while (true)
            {
                byte command = line.Read();
                bool asked = downloadAsked;
                downloadAsked = false;
                switch (command)
                {
                    case (byte)'E':
                        byte code = line.Read();
                        downloadAsked = code == 0x42;
                        Line.Log(string.Format("E parameter 0x{0:X2}", code));
                        if (eeprom.ContainsKey(code))
                        {
                            line.Write(eeprom[code]);
                        }
                        break;
                    case (byte)'H':
                        byte parameter = line.Read();
                        if (parameter == 0x35)
                        {
                            eeprom[0x35] = line.Read(14);
                            Line.Log("H parameter 0x35 written: " + System.Text.Encoding.ASCII.GetString(eeprom[0x35]));
                            line.Write((byte)'O');
                        }
                        break;
                    case 0x4A:
                        if (asked)
                        {
                            download();
                        }
                        break;
                    case (byte)'X':
                    case (byte)'Y':
                    case (byte)'Z':
                        Line.Log((char)command + " axis run");
                        running = true;
                        line.Write(0x06);
                        break;
                    case (byte)'q':
                    case (byte)'p':
                        Line.Log((command == 'q' ? "q stop" : "p pack position"));
                        running = false;
                        line.Write(0x06);
                        break;
                    case (byte)'x':
                    case (byte)'y':
                    case (byte)'C':
                        Line.Log((char)command + (command == 'C' ? " calibrate" : " sensor test"));
                        line.Write(0x06);
                        break;
                    case (byte)'A':
                        byte status = (byte)((running ? 0 : Ready) | brokenSensors | (hoopCode & 0x0F));
                        Line.Log(string.Format("A status 0x{0:X2}", status));
                        line.Write(status);
                        break;
                    case (byte)'D':
                        List<byte> frame = new List<byte> { command };
                        frame.AddRange(line.Read(8));
                        bool valid = Line.Xor(frame, 8) == frame[8] && frame[1] == 'Z';
                        Line.Log(string.Format("D go to {0},{1}{2}", (frame[3] << 8) + frame[4], (frame[6] << 8) + frame[7], valid ? "" : ": bad frame"));
                        line.Write((byte)(valid ? 0x06 : 0x15));
                        break;
                    case 0x28:
                    case 0x29:
                        om01(command);
                        break;
                    default:
                        Line.Log(string.Format("0x{0:X2} unknown", command));
                        break;
                }
            }
        }

        private void om01(byte receiver)
        {
            List<byte> frame = new List<byte> { receiver };
            frame.AddRange(line.Read(5));
            Dictionary<byte, byte> answers = new Dictionary<byte, byte> { { 0x5C, 0x5D }, { 0x5E, 0x5F }, { 0x5A, 0x5B }, { 0x37, 0x38 }, { 0x33, 0x34 }, { 0x31, 0x32 } };
            if (Line.Xor(frame, 5) != frame[5] || frame[2] != 0x2A || !answers.ContainsKey(frame[1]))
            {
                Line.Log("OM01 frame not answered: " + BitConverter.ToString(frame.ToArray()));
                return;
            }
            byte[] answer = { 0x2A, answers[frame[1]], receiver, 0, 0, 0 };
            if (frame[1] == 0x33)
            {
                answer[3] = 2;
                answer[4] = 7;
            }
            if (frame[1] == 0x31)
            {
                answer[4] = 0x80;
            }
            answer[5] = Line.Xor(answer, 5);
            Line.Log(string.Format("OM01 0x{0:X2} answered 0x{1:X2}", frame[1], answer[1]));
            line.Write(answer);
        }

        private bool expect(params byte[] expected)
        {
            foreach (byte b in expected)
            {
                byte received = line.Read();
                if (received != b)
                {
                    Line.Log(string.Format("download: 0x{0:X2} where 0x{1:X2} was due", received, b));
                    return false;
                }
            }
            return true;
        }

        private bool echo(params byte[] expected)
        {
            foreach (byte b in expected)
            {
                if (!expect(b))
                {
                    return false;
                }
                line.Write(b);
            }
            return true;
        }

        /// <summary>
        /// The download handshake, then 256-byte blocks until 'N' 'S'.
        /// </summary>
        private void download()
        {
            line.Write(0x4A);
            if (!echo(0x30, 0x32))
            {
                return;
            }
            // The host changes its baud rate before it reads the greeting.
            Thread.Sleep(100);
            line.Write(0x42, (byte)'O', (byte)'S');
            if (!expect((byte)'E', 0x42, 0x4B))
            {
                return;
            }
            line.Write((byte)'O');
            if (!echo((byte)'P', 0x42, 0x32, 0x30))
            {
                return;
            }
            line.Write((byte)'O', (byte)'E');
            Line.Log("download started");
            // The received blocks are only gathered for the byte count and sum in the log; this
            // stub programs nothing with them, so none of its later answers change after a
            // download.
            List<byte> image = new List<byte>();
            byte command;
            while ((command = line.Read()) == 'Y')
            {
                line.Write(command);
                image.AddRange(line.Read(256));
                line.Write((byte)'O', (byte)'E');
            }
            if (command == 'N')
            {
                line.Write(command);
                if (echo((byte)'S'))
                {
                    Line.Log("download complete: " + image.Count + " bytes, sum " + Line.Sum(image));
                }
            }
        }
    }
}
