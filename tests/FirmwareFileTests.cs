/*
 * Tests how firmware files become ROM images: the serialized .bin format through FirmwareFactory,
 * Motorola S-record .mot and .s19 files, and Intel HEX. Each test instance gets its own temporary
 * folder, made in the constructor and removed with all its contents by Dispose; file writes named
 * lines into that folder. As the assertions show, Records places bytes 1 to 4 at 0x10, bytes 5 and
 * 6 at 0x20, and byte 7 at 0x30, with start address 0x40. Several tests reuse it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using CALVABEX.Microprocessor.Utils.Converter;
using CALVABEX.UpdaterLib.FirmwareHandling;
using Xunit;

namespace CALVABEX.Tests
{
    /// <summary>
    /// Firmware files into ROM images.
    /// </summary>
    public class FirmwareFileTests : IDisposable
    {
        private string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public FirmwareFileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string file(string name, params string[] lines)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        private static readonly string[] Records = { "S00600004844521B", "S107001001020304DE", "S2060000200506CE", "S3060000003007C2", "S9030040BC" };

        [Fact]
        public void BinFileRoundTripsThroughTheUpdaterFactory()
        {
            string path = Path.Combine(folder, "firmware.bin");
            Firmware firmware = new Firmware { device = "emb", version = "1.2", data = new byte[] { 1, 2, 3 } };
            FirmwareFactory.serializeInstance(path, firmware);

            Firmware read = FirmwareFactory.getInstance(path);
            Assert.Equal("emb", read.device);
            Assert.Equal("1.2", read.version);
            // For a .bin file the ROM size argument is 0, and the stored data comes back as
            // written.
            Assert.Equal(new byte[] { 1, 2, 3 }, FirmwareFactory.getFirmwareData(path, 0));

            // A file of any other type is refused before that type is made.
            using (Stream output = File.Create(path))
            {
                // Writes a valid BinaryFormatter stream holding a System.Version instead of a
                // Firmware, so getInstance must throw SerializationException.
                new BinaryFormatter().Serialize(output, new Version(1, 2));
            }
            Assert.Throws<SerializationException>(() => FirmwareFactory.getInstance(path));
        }

        [Fact]
        public void MotFileBecomesARomImageAndOtherEndingsAreRefused()
        {
            byte[] image = FirmwareFactory.getFirmwareData(file("firmware.mot", Records), 0x40);

            // The image is padded to the requested 0x40 bytes, and bytes that no record writes,
            // such as 0x31, stay 0xFF.
            Assert.Equal(0x40, image.Length);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, image.Skip(0x10).Take(4));
            Assert.Equal(new byte[] { 5, 6 }, image.Skip(0x20).Take(2));
            Assert.Equal(7, image[0x30]);
            Assert.Equal(0xFF, image[0x31]);
            // The same records are refused under a .hex ending. Also refused are an S4 record and
            // a data record whose checksum no longer matches after one byte changes from 04 to 05.
            Assert.Throws<IOException>(() => FirmwareFactory.getFirmwareData(file("firmware.hex", Records), 0x40));
            Assert.Throws<IOException>(() => FirmwareFactory.getFirmwareData(file("bad.mot", "S107001001020304DE", "S4030000FC"), 0x40));
            Assert.Throws<IOException>(() => FirmwareFactory.getFirmwareData(file("corrupt.mot", "S107001001020305DE"), 0x40));
        }

        [Fact]
        public void IntelHexFillsTheImageAndRejectsABadChecksum()
        {
            IntelHex hex = new IntelHex(file("good.hex", ":0300100041424327", ":00000001FF"), 0x20);
            byte[] image = hex.getFlashMemoryDump();
            Assert.Equal(new byte[] { 0x41, 0x42, 0x43 }, image.Skip(0x10).Take(3));
            Assert.Equal(0xFF, image[0x13]);

            IntelHexException e = Assert.Throws<IntelHexException>(() => new IntelHex(file("bad.hex", ":0300100041424328", ":00000001FF"), 0x20));
            Assert.Equal("Checksum error in line: 1", e.Message);
        }

        [Fact]
        public void SRecordFillsTheImageWithItsSumStartAddressAndOffset()
        {
            SRecord record = new SRecord(file("firmware.s19", Records), 0x40);
            byte[] image = record.getFlashMemoryDump();
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, image.Skip(0x10).Take(4));
            Assert.Equal(new byte[] { 5, 6 }, image.Skip(0x20).Take(2));
            Assert.Equal(7, image[0x30]);
            // The sum covers the whole 0x40-byte image: 1 through 7 add up to 28, and the 57
            // untouched bytes add 57 × 0xFF = 14535, for 14563 in all.
            Assert.Equal(1 + 2 + 3 + 4 + 5 + 6 + 7 + (0x40 - 7) * 0xFF, record.getSum());
            Assert.Equal(0x40, record.getExecutionStartAddress());

            // With offset 0x10, the byte at address 0x10 lands at index 0 of the dump.
            SRecord shifted = new SRecord(file("shifted.s19", Records), 0x10, 0x30);
            Assert.Equal(0x10, shifted.getOffset());
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, shifted.getFlashMemoryDump().Take(4));

            SRecordException e = Assert.Throws<SRecordException>(() => new SRecord(file("corrupt.s19", Records[0], "S107001001020305DE"), 0x40));
            Assert.Equal("Checksum error in line: 2", e.Message);
        }

        [Fact]
        public void SRecordWritesItsImageAsHexLines()
        {
            SRecord record = new SRecord(file("firmware.s19", Records), 0x100);
            string output = Path.Combine(folder, "image.txt");
            record.writeDataToFile(output);

            string[] lines = File.ReadAllLines(output);
            // A 0x100-byte image is written as two lines of 256 hex digits, 128 bytes each; the
            // first line starts with 16 FF bytes before 01 02 03 04 at 0x10.
            Assert.Equal(2, lines.Length);
            Assert.Equal(256, lines[0].Length);
            Assert.StartsWith("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF01020304FF", lines[0]);
        }

        [Fact]
        public void SRecordRefusesAnUnknownRecordType()
        {
            // An S4 record after a valid S1 line is rejected with a type error rather than a
            // checksum error.
            SRecordException e = Assert.Throws<SRecordException>(() => new SRecord(file("bad.s19", "S107001001020304DE", "S4030000FC"), 0x40));
            Assert.Equal("Type of SRecord is unknown", e.Message);
        }
    }
}
