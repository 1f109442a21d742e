// Part of the device stand-ins (see Program.cs): no device is attached here.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Devices
{
    /// <summary>
    /// The sewing computer, which answers OM01 version requests and the connect string; after
    /// the connect every byte goes to the BSR foot's bootloader, which erases, takes pages at
    /// word addresses and writes them.
    /// </summary>
    class Bsr
    {
        private static readonly byte[] ConnectString = { 0x29, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35 };

        private Line line;
        private bool connected = false;
        private int wordAddress = 0;
        private List<byte> page = new List<byte>();
        private Dictionary<int, byte[]> flash = new Dictionary<int, byte[]>();
        private Dictionary<byte, string> versions = new Dictionary<byte, string>
        {
            { (byte)'B', "1.10" }, { (byte)'H', "2.00" }, { (byte)'E', "3.05" }
        };

        public Bsr(Line line)
        {
            this.line = line;
        }

        public void Run()
        {
            while (true)
            {
                byte command = line.Read();
                if (connected)
                {
                    bootloader(command);
                }
                else if (command == 0x29)
                {
                    sewingComputer();
                }
                else
                {
                    Line.Log(string.Format("0x{0:X2} not answered by the sewing computer", command));
                }
            }
        }

        private void sewingComputer()
        {
            List<byte> frame = new List<byte> { 0x29, line.Read() };
            if (frame[1] == ConnectString[1])
            {
                frame.AddRange(line.Read(ConnectString.Length - 2));
                if (frame.SequenceEqual(ConnectString))
                {
                    Line.Log("connect: the BSR foot's bootloader takes over");
                    connected = true;
                    line.Write(0x06, 0xFA);
                }
                return;
            }
            frame.AddRange(line.Read(4));
            if (Line.Xor(frame, 5) != frame[5] || frame[1] != 0x33)
            {
                Line.Log("OM01 frame not answered: " + System.BitConverter.ToString(frame.ToArray()));
                return;
            }
            Line.Log("OM01 version 1.4");
            byte[] answer = { 0x2A, 0x34, 0x29, 1, 4, 0 };
            answer[5] = Line.Xor(answer, 5);
            line.Write(answer);
        }

        private void bootloader(byte command)
        {
            switch (command)
            {
                case 0x4A:
                    Line.Log("0x4A mode: programming");
                    line.Write((byte)'p');
                    break;
                case (byte)'B':
                case (byte)'H':
                case (byte)'E':
                    Line.Log((char)command + " version " + versions[command]);
                    line.Write(command);
                    line.Write(Encoding.ASCII.GetBytes(versions[command]));
                    break;
                case (byte)'S':
                    Line.Log("S page size 64");
                    line.Write(0x00, 0x40);
                    break;
                case 0x65:
                    Line.Log("0x65 chip erase");
                    flash.Clear();
                    line.Write(0x06);
                    break;
                case 0x40:
                    byte[] address = line.Read(2);
                    wordAddress = (address[0] << 8) + address[1];
                    Line.Log(string.Format("0x40 word address 0x{0:X4}", wordAddress));
                    line.Write(0x06);
                    break;
                case 0x4D:
                    int words = line.Read();
                    page = new List<byte>(line.Read(2 * words));
                    int pageSum = Line.Sum(page);
                    Line.Log("0x4D " + words + " words received");
                    line.Write(0x06, (byte)(pageSum >> 24), (byte)(pageSum >> 16), (byte)(pageSum >> 8), (byte)pageSum);
                    break;
                case 0x6D:
                    flash[wordAddress] = page.ToArray();
                    int sum = Line.Sum(flash.Values.SelectMany(written => written));
                    Line.Log(string.Format("0x6D page write at word 0x{0:X4}, flash sum {1}", wordAddress, sum));
                    line.Write(0x06);
                    break;
                case 0x5A:
                case 0x50:
                    Line.Log(string.Format("0x{0:X2} mode acknowledged", command));
                    line.Write(0x06);
                    break;
                case 0x6C:
                    Line.Log("0x6C LED " + (char)line.Read());
                    line.Write(0x06);
                    break;
                default:
                    Line.Log(string.Format("0x{0:X2} ignored by the bootloader", command));
                    break;
            }
        }
    }
}
