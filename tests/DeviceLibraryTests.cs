using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using CALVABEX.Messaging;
using CALVABEX.Microprocessor;
using Xunit;

namespace CALVABEX.Tests
{
    /// <summary>
    /// EMB and BSRFoot on a serial port, against the emb and bsr stand-ins.
    /// </summary>
    public class DeviceLibraryTests
    {
        private static SerialPort open(Cable cable)
        {
            // The 500 ms ReadTimeout is the wait that Serialpacket.Receive allows for each read on
            // this port.
            SerialPort port = new SerialPort(cable.HostEnd, 19200) { ReadTimeout = 500 };
            port.Open();
            return port;
        }

        private static EMB emb(Cable cable, RecordingGui gui)
        {
            SerialPort port = open(cable);
            EMB emb = new EMB(ref port);
            emb.registerGUI(gui);
            return emb;
        }

        private static BSRFoot foot(Cable cable, RecordingGui gui)
        {
            SerialPort port = open(cable);
            BSRFoot foot = new BSRFoot(ref port);
            foot.registerGUI(gui);
            return foot;
        }

        private static string firmwareFile(int length, out int sum)
        {
            Firmware firmware = new Firmware { device = "emb", version = "1", data = new byte[length] };
            new Random(7).NextBytes(firmware.data);
            sum = firmware.data.Sum(b => b);
            string path = Path.GetTempFileName();
            using (Stream output = File.Create(path))
            {
                new BinaryFormatter().Serialize(output, firmware);
            }
            return path;
        }

        /// <summary>
        /// Messages are compared by getDescription, so each assertion checks plain strings in the
        /// order the GUI received them.
        /// </summary>
        private static string[] descriptions(System.Collections.Generic.List<Message> messages)
        {
            return messages.Select(message => message.getDescription()).ToArray();
        }

        [Fact]
        public void EmbDownloadsTheFirmware()
        {
            int sum;
            string path = firmwareFile(32768, out sum);
            using (Cable cable = new Cable("emb"))
            {
                RecordingGui gui = new RecordingGui();
                EMB emb = DeviceLibraryTests.emb(cable, gui);
                // Programming finishes only once gui.Done is set, and the 30 s limit must cover
                // the whole 32768-byte download.
                emb.startProgramming(path);

                Assert.True(gui.Done.WaitOne(30000));
                Assert.Equal(new[] { "Connected" }, descriptions(gui.Finished));
                Assert.Equal(100, gui.Progress.Last());
                Assert.Contains("download complete: 32768 bytes, sum " + sum, cable.waitFor("download complete"));
            }
            File.Delete(path);
        }

        [Fact]
        public void EmbDownloadReportsAModuleThatDoesNotAnswer()
        {
            // A Cable with no device name is used here, and the test expects ERROR_EMB_TIMEOUT as
            // the only error.
            using (Cable cable = new Cable())
            {
                RecordingGui gui = new RecordingGui();
                EMB emb = DeviceLibraryTests.emb(cable, gui);
                emb.startProgramming("unused.bin");

                Assert.True(gui.Done.WaitOne(10000));
                Assert.Equal(new[] { Notice.ERROR_EMB_TIMEOUT }, descriptions(gui.Errors));
            }
        }

        [Fact]
        public void EmbAnswersOM01Requests()
        {
            using (Cable cable = new Cable("emb"))
            {
                EMB emb = DeviceLibraryTests.emb(cable, new RecordingGui());
                // Each OM01 request is expected to give null.
                Assert.Null(emb.setNMTransmitOn());
                Assert.Null(emb.setNMTransmitOff());
                Assert.Null(emb.setNMtoOM01Mode());
                Assert.Equal("v2.7", emb.getVersion().getDescription());
                Assert.Equal("FirmwareIsDown", emb.getDeviceState().getDescription());
                Assert.Null(emb.clrSRMtoOM01Mode());
            }
        }

        [Fact]
        public void EmbRunsItsServiceCommands()
        {
            using (Cable cable = new Cable("emb", "5", "Y"))
            {
                RecordingGui gui = new RecordingGui();
                EMB emb = DeviceLibraryTests.emb(cable, gui);
                emb.XStart(null);
                emb.YStart(null);
                emb.XYStart(null);
                emb.stop(null);
                emb.packposition(null);
                emb.calibrate(null);
                emb.testXSensor(null);
                emb.testYSensor(null);
                emb.goToCoordinate(new Point(300, 200));
                emb.getFrameCode(null);

                // Each service command is expected to finish with no error, and all of them in the
                // order they were called.
                Assert.Empty(gui.Errors);
                Assert.Equal(new[] { "XStart", "YStart", "XYStart", "stop", "packposition", "calibrate", "XSensor", "YSensorBroken", "goToCoordinate", "FrameCode|Middle Hoop" },
                    descriptions(gui.Finished));
                Assert.Contains("D go to 300,200", cable.waitFor("D go to"));
            }
        }

        [Fact]
        public void EmbReadsBackAWrittenEan()
        {
            using (Cable cable = new Cable("emb"))
            {
                RecordingGui gui = new RecordingGui();
                EMB emb = DeviceLibraryTests.emb(cable, gui);
                emb.writeEAN("40123456789012");
                emb.getInfo(null);

                // The written code must come back from getInfo between '|' separators inside the
                // readEEPROM description.
                Assert.Equal("writeEAN", gui.Finished[0].getDescription());
                Assert.StartsWith("readEEPROM|", gui.Finished[1].getDescription());
                Assert.Contains("|40123456789012|", gui.Finished[1].getDescription());

                // A 13-digit code is written too, followed by a zero byte.
                emb.writeEAN("4012345678901");
                emb.getInfo(null);
                // Messages pile up in gui.Finished across both rounds, so the second round's
                // results are at indices 2 and 3.
                Assert.Equal("writeEAN", gui.Finished[2].getDescription());
                Assert.Contains("|4012345678901\0|", gui.Finished[3].getDescription());
            }
        }

        [Fact]
        public void BsrFootConnectsOnceThenReportsTheTransparentMode()
        {
            using (Cable cable = new Cable("bsr"))
            {
                RecordingGui gui = new RecordingGui();
                BSRFoot foot = DeviceLibraryTests.foot(cable, gui);

                Assert.True(foot.connect());
                BSRData data = gui.BsrData.Single();
                Assert.Equal(new byte[] { 0x2A, 0x34, 0x29, 1, 4 }, data.nmVersion.Take(5));
                // The revision is the 'B' echoed by the bootloader, followed by its version text.
                Assert.Equal("B1.10", System.Text.Encoding.ASCII.GetString(data.bootloaderRevision));

                Assert.False(foot.connect());
                Assert.Equal(new[] { Notice.ERROR_BSR_ISINTRANSPARENTMODE }, descriptions(gui.Errors));
            }
        }

        [Fact]
        public void BsrFootIsProgrammedAfterConnect()
        {
            int sum;
            string path = firmwareFile(0x1C00, out sum);
            using (Cable cable = new Cable("bsr"))
            {
                RecordingGui gui = new RecordingGui();
                BSRFoot foot = DeviceLibraryTests.foot(cable, gui);
                Assert.True(foot.connect());
                foot.startProgramming(path);

                Assert.True(gui.Done.WaitOne(60000));
                Assert.Equal(new[] { Notice.MESSAGE_BSR_SUCCESSFULUPDATE }, descriptions(gui.Finished));
                // Progress is expected in exactly five steps, from 0 to 100.
                Assert.Equal(new[] { 0, 25, 50, 75, 100 }, gui.Progress);
                // Each 0x6D log line gives the sum of all pages written since the erase, so the
                // last one before the 0x6C LED line must equal the sum of the file's bytes.
                Assert.Contains("flash sum " + sum, cable.waitFor("0x6C LED").Last(line => line.Contains("0x6D")));
            }
            File.Delete(path);
        }
    }
}
