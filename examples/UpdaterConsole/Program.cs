// Example: a console in the place of the host GUI, for the updater library, the device library
// and the USB handler.
//   UpdaterConsole.exe devices
//   UpdaterConsole.exe update|information EmbroideryModuleNG|LunaBasic|Bsr PORT|DEVICE [FIRMWARE ROMSIZE]
//   UpdaterConsole.exe emb PORT COMMAND [ARGUMENT]     an EMB command, such as XStart, getVersion or startProgramming FILE
//   UpdaterConsole.exe bsr PORT connect|startProgramming [FILE]
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using CALVABEX.Messaging;
using CALVABEX.Microprocessor;
using CALVABEX.UpdaterLib;
using CALVABEX.UpdaterLib.Communication;
using CALVABEX.UpdaterLib.FirmwareHandling;
using CALVABEX.UsbHandlerLibrary;

namespace UpdaterConsole
{
    /// <summary>
    /// Stands in for the host GUI: it implements the callback interfaces that the updater, EMB and
    /// BSR code report to, and writes every report to the console.
    /// </summary>
    class Program : IUpdaterGUI, CommandGuiSync, BSRGui
    {
        /// <summary>
        /// Set by errorHandler and finishHandler(Message); Main waits on it after startProgramming,
        /// so the process stays alive until the device reports an end.
        /// </summary>
        private ManualResetEvent done = new ManualResetEvent(false);

        static void Main(string[] args)
        {
            Program gui = new Program();
            if (args[0] == "devices")
            {
                foreach (CommunicationPort port in UsbDeviceConnectedNotifyer.getInstance().ConnectedDevices)
                {
                    Console.WriteLine(port.DeviceName);
                }
            }
            else if (args[0] == "update" || args[0] == "information")
            {
                // A name found in the USB device list wins; otherwise a serial port is built from
                // the PORT argument and the MCU name.
                CommunicationPort port = UsbDeviceConnectedNotifyer.getInstance().ConnectedDevices.FirstOrDefault(device => device.DeviceName == args[2])
                    ?? CommunicationPort.getSerialComPort(args[2], args[1]);
                // Firmware is read only when both FIRMWARE and ROMSIZE are given; with fewer
                // arguments an empty array is passed, as for the information command.
                byte[] firmware = args.Length > 4 ? FirmwareFactory.getFirmwareData(args[3], int.Parse(args[4])) : new byte[0];
                CommandFactory.selectMCU(args[1], firmware, port);
                CommandExecutor executor = new CommandExecutor(gui);
                if (args[0] == "update")
                {
                    executor.update(null);
                }
                else
                {
                    executor.information(null);
                }
            }
            else
            {
                // Direct device commands open the port here at 19200 baud; a blocking read on it
                // gives up after one second.
                SerialPort serialPort = new SerialPort(args[1], 19200) { ReadTimeout = 1000 };
                serialPort.Open();
                Firmwaredownload device;
                if (args[0] == "emb")
                {
                    device = new EMB(ref serialPort);
                    ((EMB)device).registerGUI(gui);
                }
                else
                {
                    device = new BSRFoot(ref serialPort);
                    device.registerGUI(gui);
                }
                // The optional fourth argument is passed as a string, for example a file name for
                // startProgramming; goToCoordinate instead needs a Point, so "10,20" is split and
                // parsed into Point(10, 20).
                object argument = args.Length > 3 ? args[3] : null;
                if (args[2] == "goToCoordinate")
                {
                    string[] xy = args[3].Split(',');
                    argument = new Point(int.Parse(xy[0]), int.Parse(xy[1]));
                }
                // The command is looked up by name on the device's runtime type, so it must match
                // a public method name exactly; a method with no parameters gets null as its
                // argument list, and any other gets the single argument.
                MethodInfo command = device.GetType().GetMethod(args[2]);
                object result = command.Invoke(device, command.GetParameters().Length == 0 ? null : new[] { argument });
                if (result != null)
                {
                    // A returned Message is printed through its description, and any other result
                    // through its ToString.
                    Console.WriteLine(result is Message ? ((Message)result).getDescription() : result);
                }
                if (args[2] == "startProgramming")
                {
                    // Programming reports its end through errorHandler or finishHandler, and this
                    // wait blocks Main until one of them sets done.
                    gui.done.WaitOne();
                }
            }
        }

        /// <summary>
        /// Returning false lets callers run callbacks directly, and Invoke then calls the delegate
        /// on the current thread.
        /// </summary>
        public bool InvokeRequired { get { return false; } }

        public object Invoke(Delegate method, object[] args)
        {
            return method.DynamicInvoke(args);
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            // Asynchronous marshalling is not offered; only the synchronous Invoke works.
            throw new NotSupportedException();
        }

        public object EndInvoke(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        public void setProgressbar(int percent)
        {
            Console.WriteLine("progress " + percent + "%");
        }

        public void writeMessage(string userMessage, string expertMessage)
        {
            // An empty expert message is left off; otherwise it follows in parentheses, as in
            // "Done (code 3)".
            Console.WriteLine(userMessage + (expertMessage == "" ? "" : " (" + expertMessage + ")"));
        }

        public void finishHandler(bool successful, string message)
        {
            Console.WriteLine((successful ? "finished: " : "failed: ") + message);
        }

        public void informationReceived(string[] information)
        {
            // The parts are joined with ": ", so { "Version", "1.2" } prints "Version: 1.2".
            Console.WriteLine(string.Join(": ", information));
        }

        public void errorHandler(Message m)
        {
            Console.WriteLine("error: " + m.getDescription());
            done.Set();
        }

        public void finishHandler(Message m)
        {
            Console.WriteLine("finished: " + m.getDescription());
            done.Set();
        }

        public void errorCommandHandler(Message message)
        {
            // Command callbacks reuse the plain handlers, so they also release the wait in Main.
            errorHandler(message);
        }

        public void finishCommandHandler(Message message)
        {
            finishHandler(message);
        }

        public void bsrdataHandler(BSRData bsrData)
        {
            // Null fields print as empty instead of throwing; the NM version is shown as
            // hyphen-separated hex, and the revisions as ASCII text.
            Console.WriteLine("NM version " + BitConverter.ToString(bsrData.nmVersion ?? new byte[0]));
            foreach (byte[] revision in new[] { bsrData.bootloaderRevision, bsrData.hardwareRevision, bsrData.applicationRevision })
            {
                Console.WriteLine("revision " + System.Text.Encoding.ASCII.GetString(revision ?? new byte[0]));
            }
        }
    }
}
