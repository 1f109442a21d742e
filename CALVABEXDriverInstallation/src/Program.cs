/*
 * Installs the 5 Series boot-mode driver: after the user confirms the device is in boot mode, it
 * looks up the device's hardware ID, runs the Plug and Play driver update with the bundled INF
 * file for that ID, and reports success, a needed restart or failure in a message box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using CALVABEX.Driver;
using CALVABEX.UsbHandlerLibrary;

namespace CALVABEX.DriverInstallation
{
    class Program
    {
        static void Main(string[] args)
        {
            //Show info box before install
            MessageBox.Show("1. Connect the 5 Series sewing computer over USB\n2. Keep the Needle stop position and the Start sewing buttons pressed while switching the sewing computer on" +
                "\n3. Press \"OK\"", "5 Series driver bootmode", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);


            //Get Self path to locate the USB driver
            string _selfPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string _hardwareId = UsbInfoHandler.getInstance().getDeviceIdentifyString("5Series");

            // When the lookup returns an empty string, the program ends without installing
            // anything or showing any further message.
            if (!_hardwareId.Equals(""))
            {
                bool reboot;
                // The INF path is built from the executable's own folder rather than the working
                // directory, so the drivers folder must ship beside the program: an executable in
                // folder X uses X\drivers\5Series_Boot_Mode\CALVABEX_5_Series.inf.
                string _driverpath = Path.Combine(_selfPath, "drivers\\5Series_Boot_Mode\\");
                _driverpath = Path.Combine(_driverpath, "CALVABEX_5_Series.inf");
                // The flags argument 1 is passed unexplained; a required restart is told with the
                // success.
                bool updated = Utils.UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, _hardwareId, _driverpath, 1, out reboot);

                if (updated)
                {
                    MessageBox.Show("5 Series driver installation was successful" + (reboot ? "\nPlease restart the computer to finish it." : ""), "5 Series driver", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                }
                else
                {
                    // The message passes on no detail from the update call, only a hint about
                    // connection and boot mode.
                    MessageBox.Show("5 Series driver installation failed.\nIs the sewing computer connected and turned on in boot mode?", "5 Series driver", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }
        }
    }
}
