using System;
using System.IO;
using CALVABEX.Driver;
using CALVABEX.UsbHandlerLibrary;
using Xunit;

namespace CALVABEX.Tests
{
    /// <summary>
    /// J1 and J15: the shipped device table and driver.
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
            Assert.Equal(@"USB\VID_04D2&PID_000A", hardwareId);

            string driverPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers\\5Series_Boot_Mode\\"), "CALVABEX_5_Series.inf");
            bool reboot;
            Assert.True(Utils.UpdateDriverForPlugAndPlayDevices(new IntPtr(0), hardwareId, driverPath, 1, out reboot));
            Assert.False(reboot);

            string otherInf = Path.GetTempFileName();
            File.WriteAllText(otherInf, "[Devices]\n%DeviceName%=Install, USB\\VID_1111&PID_2222\n");
            Assert.False(Utils.UpdateDriverForPlugAndPlayDevices(new IntPtr(0), hardwareId, otherInf, 1, out reboot));
            File.Delete(otherInf);
        }
    }
}
