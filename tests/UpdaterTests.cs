/*
 * Runs CommandFactory and CommandExecutor over pseudo-terminal cables against the renesas and bsr
 * device programs, and checks what reaches RecordingGui. run selects the MCU with firmware and a
 * port, then calls update or information. The assertions read the GUI right afterwards, so they
 * rely on the executor having finished by then. USB ports are reached through USB_STANDIN_DEVICES,
 * which maps vendor 04D2, product 000A to the cable's host end; serial ports open HostEnd
 * directly.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using CALVABEX.UpdaterLib;
using CALVABEX.UpdaterLib.Communication;
using CALVABEX.UpdaterLib.FirmwareHandling;
using Xunit;

namespace CALVABEX.Tests
{
    /// <summary>
    /// CommandFactory and CommandExecutor against the device stand-ins.
    /// </summary>
    public class UpdaterTests
    {
        private static byte[] motFirmware(int sizeOfRom)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mot");
            // Places 01 02 03 04 at 0x10 and 05 06 at 0x20; every other byte of the image is 0xFF.
            File.WriteAllLines(path, new[] { "S107001001020304DE", "S2060000200506CE", "S9030040BC" });
            byte[] data = FirmwareFactory.getFirmwareData(path, sizeOfRom);
            File.Delete(path);
            return data;
        }

        private static RecordingGui run(string mcu, byte[] firmware, CommunicationPort port, bool update)
        {
            RecordingGui gui = new RecordingGui();
            // selectMCU returns a flag, and the test stops here if it is false.
            Assert.True(CommandFactory.selectMCU(mcu, firmware, port));
            CommandExecutor executor = new CommandExecutor(gui);
            if (update)
            {
                executor.update(null);
            }
            else
            {
                executor.information(null);
            }
            return gui;
        }

        private static void assertUpdated(RecordingGui gui, Cable cable, byte[] firmware)
        {
            // The failure text joins the GUI messages and the device output to show where the
            // update stopped.
            Assert.True(gui.Successful, string.Join("\n", gui.Messages) + string.Join("\n", cable.Output));
            Assert.True(gui.Progress.Last() >= 90);
            // The device program prints a 0x4B sum line with the byte sum it received; for a 0x400
            // image that sum is 28 + 1017 × 255 = 259363.
            Assert.Contains("0x4B sum " + firmware.Sum(b => b), cable.waitFor("0x4B sum"));
        }

        [Fact]
        public void EmbroideryModuleNGIsUpdatedOverASerialPort()
        {
            // A firmware one byte past its last whole block is programmed to its last byte.
            foreach (int size in new[] { 0x400, 0x401 })
            {
                byte[] firmware = motFirmware(size);
                using (Cable cable = new Cable("renesas", "1i51", "EmbroideryModuleNG"))
                {
                    RecordingGui gui = run("EmbroideryModuleNG", firmware, CommunicationPort.getSerialComPort(cable.HostEnd, "EmbroideryModuleNG"), true);
                    assertUpdated(gui, cable, firmware);
                }
            }
        }

        [Fact]
        public void UpdateFailuresReachTheGui()
        {
            using (Cable cable = new Cable("renesas", "4C01", "LunaBasic"))
            {
                // The device program answers as 4C01 LunaBasic while EmbroideryModuleNG is
                // selected, so the update stops with a device code mismatch.
                RecordingGui gui = run("EmbroideryModuleNG", motFirmware(0x400), CommunicationPort.getSerialComPort(cable.HostEnd, "EmbroideryModuleNG"), true);
                Assert.False(gui.Successful);
                Assert.Contains("Device Code Mismatch Error", gui.FinishMessage);
            }
            using (Cable cable = new Cable())
            {
                // No program is on the far end, so nothing answers and the finish message says so.
                RecordingGui gui = run("EmbroideryModuleNG", motFirmware(0x400), CommunicationPort.getSerialComPort(cable.HostEnd, "EmbroideryModuleNG"), true);
                Assert.False(gui.Successful);
                Assert.Equal("device does not answer", gui.FinishMessage);
            }
        }

        [Fact]
        public void LunaBasicIsUpdatedOverUsb()
        {
            // A firmware that ends inside a block is programmed too.
            foreach (int size in new[] { 0x800, 0x900 })
            {
                byte[] firmware = motFirmware(size);
                using (Cable cable = new Cable("renesas", "4C01", "LunaBasic"))
                {
                    // Set for each cable, so getUsbPort opens this loop's host end, because the
                    // variable is process wide.
                    Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", "04D2:000A=" + cable.HostEnd);
                    RecordingGui gui = run("LunaBasic", firmware, CommunicationPort.getUsbPort(0x04D2, 0x000A, "LunaBasic"), true);
                    assertUpdated(gui, cable, firmware);
                }
            }
        }

        [Fact]
        public void UsbAnswersInTwoTransfersAreReadWhole()
        {
            using (Cable cable = new Cable())
            using (SerialPort device = new SerialPort(cable.DeviceEnd))
            {
                Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", "04D2:000A=" + cable.HostEnd);
                CommunicationPort port = CommunicationPort.getUsbPort(0x04D2, 0x000A, "LunaBasic");
                port.open();
                device.Open();
                // After 0x20 is written, the device end sends 1 and 2 in one write and 3 in a
                // separate one, and readOneByte must return them in order across both.
                port.write(new byte[] { 0x20 });
                device.Write(new byte[] { 1, 2 }, 0, 2);
                Assert.Equal(1, port.readOneByte());
                Assert.Equal(2, port.readOneByte());
                device.Write(new byte[] { 3 }, 0, 1);
                Assert.Equal(3, port.readOneByte());
                port.close();
            }
        }

        [Fact]
        public void InformationNamesTheSupportedDevice()
        {
            using (Cable cable = new Cable("renesas", "1i51", "EmbroideryModuleNG"))
            {
                // Information needs no firmware, so an empty array is passed.
                RecordingGui gui = run("EmbroideryModuleNG", new byte[0], CommunicationPort.getSerialComPort(cable.HostEnd, "EmbroideryModuleNG"), false);
                Assert.True(gui.Successful, string.Join("\n", gui.Messages));
                // The second field of the single information entry holds the code and name that
                // the device program was started with.
                Assert.Contains("1i51EmbroideryModuleNG", gui.Information.Single()[1]);
            }
            using (Cable cable = new Cable("renesas", "4C01", "LunaBasic"))
            {
                Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", "04D2:000A=" + cable.HostEnd);
                RecordingGui gui = run("LunaBasic", new byte[0], CommunicationPort.getUsbPort(0x04D2, 0x000A, "LunaBasic"), false);
                Assert.True(gui.Successful, string.Join("\n", gui.Messages));
                Assert.Contains("4C01LunaBasic", gui.Information.Single()[1]);
            }
        }

        [Fact]
        public void BsrConnectsAndRefusesASecondConnect()
        {
            using (Cable cable = new Cable("bsr"))
            {
                // The first connect puts the device program into bsr mode.
                RecordingGui gui = run("Bsr", new byte[0], CommunicationPort.getSerialComPort(cable.HostEnd, "5SeriesBSR"), true);
                Assert.True(gui.Successful, string.Join("\n", gui.Messages));

                // A new port on the same host end; the device program is still in bsr mode and
                // refuses the connect.
                gui = run("Bsr", new byte[0], CommunicationPort.getSerialComPort(cable.HostEnd, "5SeriesBSR"), true);
                Assert.False(gui.Successful);
                Assert.Contains(gui.Messages, message => message.Contains("Sewing computer is already in bsr mode"));
            }
        }

        [Fact]
        public void BsrInformationGivesTheFootsRevisions()
        {
            using (Cable cable = new Cable("bsr"))
            {
                RecordingGui gui = run("Bsr", new byte[0], CommunicationPort.getSerialComPort(cable.HostEnd, "5SeriesBSR"), false);
                Assert.True(gui.Successful, string.Join("\n", gui.Messages));
                // The first information entry is skipped, and the rest flatten into label and
                // value pairs.
                Assert.Equal(new[] { "Bootloader revision", "1.10", "Hardware revision", "2.00", "Application revision", "3.05" },
                    gui.Information.Skip(1).SelectMany(information => information));
            }
        }
    }
}
