/*
 * Checks the USB device table, the shipped driver package and connected-device detection. Each
 * test body runs through EntryDomain.Run so that UsbInfoHandler can find its table beside an entry
 * executable. The detection test points the Mono registry and the USB device variable at fresh
 * temporary paths. It then drives UsbDeviceConnectedNotifyer in two ways: through forceCheck, and
 * through a file appearing on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CALVABEX.Driver;
using CALVABEX.UsbHandlerLibrary;
using Microsoft.Win32;
using Xunit;

namespace CALVABEX.Tests
{
    /// <summary>
    /// The shipped device table and driver, and device detection.
    /// </summary>
    public class DeviceTableTests
    {
        [Fact]
        public void TheShippedDriverInstallsForTheShippedDevice()
        {
            EntryDomain.Run(installDriver);
        }

        private static void installDriver()
        {
            string hardwareId = UsbInfoHandler.getInstance().getDeviceIdentifyString("5Series");
            // In hex, vendor 04D2 and product 000A are 1234 and 10, the numbers that readTable
            // looks up by name.
            Assert.Equal(@"USB\VID_04D2&PID_000A", hardwareId);

            string driverPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers\\5Series_Boot_Mode\\"), "CALVABEX_5_Series.inf");
            bool reboot;
            // Installs the INF under the application folder for this hardware ID, and it must
            // succeed without asking for a reboot.
            Assert.True(Utils.UpdateDriverForPlugAndPlayDevices(new IntPtr(0), hardwareId, driverPath, 1, out reboot));
            Assert.False(reboot);

            string otherInf = Path.GetTempFileName();
            // This INF's only device line names another vendor and product, so it does not match
            // the hardware ID and the same call must return false.
            File.WriteAllText(otherInf, "[Devices]\n%DeviceName%=Install, USB\\VID_1111&PID_2222\n");
            Assert.False(Utils.UpdateDriverForPlugAndPlayDevices(new IntPtr(0), hardwareId, otherInf, 1, out reboot));
            File.Delete(otherInf);
        }

        [Fact]
        public void TheDeviceTableNamesTheShippedDevice()
        {
            EntryDomain.Run(readTable);
        }

        private static void readTable()
        {
            UsbInfoHandler table = UsbInfoHandler.getInstance();
            Assert.Equal(new[] { "5Series" }, table.AvailableDeviceNames);
            Assert.Equal("5Series", table.getDeviceName(1234, 10));
            // A matching vendor with a product that does not match yields an empty name rather
            // than an exception.
            Assert.Equal("", table.getDeviceName(1234, 11));
            Assert.Equal(@"USB\VID_04D2&PID_000A", table.getDeviceIdentifyString("5Series"));
            // A name missing from the table gives an empty identify string.
            Assert.Equal("", table.getDeviceIdentifyString("Aurora"));
        }

        [Fact]
        public void ConnectedDevicesAreFoundOnUsbAndInTheRegistry()
        {
            EntryDomain.Run(detectDevices);
        }

        private static void detectDevices()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string usbLine = folder + "usb";
            // Points the Mono registry at a fresh folder, so the SERIALCOMM values written below
            // start from nothing.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
            // Maps vendor 04D2, product 000A to a path that does not exist yet, so the USB device
            // stays absent until that file is written.
            Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", "04D2:000A=" + usbLine);
            UsbDeviceConnectedNotifyer notifyer = UsbDeviceConnectedNotifyer.getInstance();
            string one = null;
            string[] several = null;
            AutoResetEvent raised = new AutoResetEvent(false);
            RegistryKey serialComm = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            serialComm.SetValue(@"\Device\VCP0", "/dev/ttyUSB0");
            // A check before any handler is attached raises nothing.
            notifyer.forceCheck();

            notifyer.CALVABEXDeviceConnected += port => { one = port.DeviceName; raised.Set(); };
            notifyer.SeveralCALVABEXDevicesConnected += ports => { several = ports.Select(port => port.DeviceName).ToArray(); raised.Set(); };
            notifyer.forceCheck();
            // With one serial port present, only the single-device event fires and several stays
            // null.
            Assert.Equal("Aurora", one);
            Assert.Null(several);

            serialComm.SetValue(@"\Device\USBSER000", "/dev/ttyACM0");
            notifyer.forceCheck();
            // Two ports now raise the several-devices event, while one keeps Aurora from the
            // earlier check.
            Assert.Equal(new[] { "Aurora", "5SeriesBSR" }, several);

            // raised is still set from the earlier synchronous checks; clearing it makes the wait
            // below depend on the notifyer noticing the new file on its own, within 5 s.
            raised.Reset();
            File.WriteAllText(usbLine, "");
            Assert.True(raised.WaitOne(5000));
            Assert.Equal(new[] { "5Series", "Aurora", "5SeriesBSR" }, several);
            Assert.Equal(several, notifyer.ConnectedDevices.Select(port => port.DeviceName));

            // The variable is process wide, so it is cleared for later tests.
            Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", null);
            File.Delete(usbLine);
            Directory.Delete(folder, true);
        }
    }
}
