/*
 * Loads a Motorola S-record file into a ROM image of fixed size and totals the image bytes. The
 * constructor fills the image with 0xFF, checks that the file exists, then parses it line by line.
 * Any parse failure becomes an IOException, so a constructed object holds a fully parsed image.
 * Data records write at their own addresses, so bytes that no record covers stay 0xFF and count
 * into Sum as 255 each.
 */
using System;
#region Using Directives

using System.IO;

#endregion

namespace CALVABEX.UpdaterLib.FirmwareHandling
{
    class MotorolaSRecord
    {

        byte[] data;
        string info;
        int startingExecutionAddress;
        /// <summary>
        /// Total of every image byte, 0xFF fillers included, computed once after a successful
        /// parse.
        /// </summary>
        int sum;
        string path;
        int sizeOfRom;

        public MotorolaSRecord(string pathToFile, int sizeOfRom)
        {
            this.path = pathToFile;
            this.sizeOfRom = sizeOfRom;

            this.data = new byte[sizeOfRom];


            for (int i = 0; i < sizeOfRom; i++)
            {
                this.data[i] = (0xff);
            }

            if (!File.Exists(pathToFile))
            {
                throw new IOException("file " + pathToFile + " does not exist");
            }

            if (!this.ExtractToByteArray())
            {
                throw new IOException("file " + pathToFile + " is not a readable S-record file");
            }

        }

        /// <summary>
        /// Returns false on an unknown record type, a bad record checksum or any parse error, and
        /// the constructor then throws. Blank lines are passed over.
        /// </summary>
        private bool ExtractToByteArray()
        {

            try
            {
                using (StreamReader streamReader = new StreamReader(this.path))
                {
                    string line;

                    while ((line = streamReader.ReadLine()) != null)
                    {
                        if (line.Trim().Length == 0)
                        {
                            continue;
                        }

                        // A line shorter than four characters throws here or in the count read
                        // below, and the catch turns that into false.
                        string type = line.Substring(0, 2);

                        // The count covers the address, data and checksum bytes, so data length is
                        // count minus address size minus one. Example: an S1 record with count 06
                        // has 2 address bytes and 6 - 2 - 1 = 3 data bytes.
                        int length = Convert.ToInt32(line.Substring(2, 2), 16);

                        // The count, address and data bytes and the checksum add up to 0xFF in the
                        // low byte. A malformed hex value throws here.
                        int checksum = Convert.ToInt32(line.Substring(line.Length - 2, 2), 16);
                        // Starts at 2 to skip the type characters and stops before the checksum
                        // pair, so it adds the count, address and data bytes.
                        for (int idx = 2; idx < line.Length - 2; idx += 2)
                        {
                            checksum += Convert.ToInt32(line.Substring(idx, 2), 16);
                        }
                        if (checksum % 0x100 != 0xFF)
                        {
                            return false;
                        }

                        // The checksum is tested before the type, so a well-formed record of an
                        // unlisted type such as S4 or S6 still returns false at default.
                        switch (type)
                        {

                            case "S0":
                                // S0 uses the 16-bit address layout. Its address is skipped, and
                                // each data byte from character 8 onward is appended to info as a
                                // char. info starts null, which string concatenation treats as
                                // empty.
                                for (int idx = 0; idx < length - 2 - 1; idx++)
                                {
                                    this.info = this.info + ((char)Convert.ToInt32(line.Substring(8 + 2 * idx, 2), 16));
                                }

                                break;

                            case "S1":
                                int firstaddress = Convert.ToInt32(line.Substring(4, 4), 16);
                                for (int idx = 0; idx < length - 2 - 1; idx++)
                                {
                                    // The address indexes the image directly. A byte landing at or
                                    // beyond sizeOfRom throws IndexOutOfRangeException, which is
                                    // caught below as a parse failure.
                                    this.data[firstaddress + idx] = (byte)Convert.ToInt32(line.Substring(8 + idx * 2, 2), 16);
                                }
                                break;

                            // S2 and S3 use the same scheme with 24-bit and 32-bit addresses, so
                            // their data starts at characters 10 and 12.
                            case "S2":
                                int firstaddress2 = Convert.ToInt32(line.Substring(4, 6), 16);
                                for (int idx = 0; idx < length - 3 - 1; idx++)
                                {
                                    this.data[firstaddress2 + idx] = (byte)Convert.ToInt32(line.Substring(10 + idx * 2, 2), 16);
                                }
                                break;

                            case "S3":
                                int firstaddress3 = Convert.ToInt32(line.Substring(4, 8), 16);
                                for (int idx = 0; idx < length - 4 - 1; idx++)
                                {
                                    this.data[firstaddress3 + idx] = (byte)Convert.ToInt32(line.Substring(12 + idx * 2, 2), 16);
                                }

                                break;

                            // S7, S8 and S9 only record the start address, read from 8, 6 and 4
                            // hex digits respectively.
                            case "S7":
                                this.startingExecutionAddress = Convert.ToInt32(line.Substring(4, 8), 16);
                                break;

                            case "S8":
                                this.startingExecutionAddress = Convert.ToInt32(line.Substring(4, 6), 16);
                                break;

                            case "S9":
                                this.startingExecutionAddress = Convert.ToInt32(line.Substring(4, 4), 16);
                                break;

                            // S5 count records are accepted and otherwise ignored.
                            case "S5":
                                break;

                            default:
                                return false;

                        }
                    }
                }

                // Example: a 4-byte image holding 01 02 and two untouched 0xFF bytes gives Sum
                // 0x201, which is 513.
                for (int i = 0; i < this.sizeOfRom; i++)
                {
                    this.sum += this.data[i];
                }

            }
            catch (Exception e)
            {
                // Every exception, from bad hex to an out-of-range address, is printed to the
                // console and reported as false. The constructor then throws an IOException that
                // does not carry the original exception.
                Console.WriteLine(e.Message);
                return false;
            }

            return true;
        }

        public byte[] Data
        {

            get
            {
                return this.data;
            }

        }

        public int Sum
        {

            get
            {
                return this.sum;
            }

        }
    }
}
