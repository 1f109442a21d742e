// Device stand-ins for the machines that the updater and the device library talk to; no device
// is attached here. It opens one serial line and answers as one device:
//   Devices.exe renesas LINE DEVICECODE PRODUCTNAME   the boot MCU of EmbroideryModuleNG and LunaBasic
//   Devices.exe bsr LINE                              the sewing computer with its BSR foot
//   Devices.exe emb LINE [HOOPCODE] [X|Y]             the embroidery module, X or Y naming a broken sensor
// Its answers are computed from what it is sent, and it prints one line for each command.
using System;

namespace Devices
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Devices.exe renesas|bsr|emb LINE [arguments]");
                return 1;
            }
            Line line = new Line(args[1]);
            Line.Log(args[0] + " answering on " + args[1]);
            switch (args[0])
            {
                case "renesas":
                    new Renesas(line, args[2], args[3]).Run();
                    break;
                case "bsr":
                    new Bsr(line).Run();
                    break;
                case "emb":
                    new Emb(line, args.Length > 2 ? int.Parse(args[2]) : 5, args.Length > 3 ? args[3] : "").Run();
                    break;
                default:
                    Console.WriteLine("unknown device " + args[0]);
                    return 1;
            }
            return 0;
        }
    }
}
