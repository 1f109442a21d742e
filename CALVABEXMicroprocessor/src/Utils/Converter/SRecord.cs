/*
 * Loads a Motorola S-record file into a fixed-size ROM image. The constructor fills a byte array
 * with 0xFF and then parses the file line by line, checking each record's checksum and copying its
 * data bytes to the index record address minus offset. Header text, the execution start address
 * and a sum over the whole image are collected in fields as parsing runs. After construction the
 * image can be read through the getters or written out as plain hex rows. Any failure during
 * parsing or writing surfaces as an SRecordException that carries only the original message.
 */
using System;
using System.IO;
using System.Linq;

namespace CALVABEX.Microprocessor.Utils.Converter
{
    public class SRecord
    {
        /// <summary>
        /// ROM image indexed by record address minus offset; its length is fixed at sizeOfRom, so a
        /// record outside that window makes parsing throw.
        /// </summary>
        private byte[] data;
        private string info;
        private int startingExecutionAddress;
        /// <summary>
        /// Total of every image byte, including untouched 0xFF filler; for example, a 4-byte ROM
        /// with no data records gives 4 * 255 = 1020.
        /// </summary>
        private Int32 sum;
        private string path;
        private int sizeOfRom;
        private int offset;

        /// <summary>
        /// Uses offset 0, so record addresses map directly to array indexes; parsing runs inside
        /// the constructor, so a bad file makes construction throw.
        /// </summary>
        public SRecord(string pathToFile, int sizeOfRom)
        {
            this.path = pathToFile;
            this.sizeOfRom = sizeOfRom;
            this.data = new byte[this.sizeOfRom];
            //Initialize ROM space with 0xff (empty value on flash memory)
            for (int i = 0; i < this.sizeOfRom; i++)
            {
                this.data[i] = 0xff;
            }
            offset = 0;
            this.ExtractToByteArray();
        }

        /// <summary>
        /// With offset 0x8000, an S1 record at address 0x8010 lands at index 0x10; any address
        /// below the offset gives a negative index and throws.
        /// </summary>
        public SRecord(string pathToFile, int offset, int sizeOfRom)
        {
            this.path = pathToFile;
            this.sizeOfRom = sizeOfRom;
            this.data = new byte[this.sizeOfRom];
            //Initialize ROM space with 0xff (empty value on flash memory)
            for (int i = 0; i < this.sizeOfRom; i++)
            {
                this.data[i] = 0xff;
            }
            this.offset = offset;
            this.ExtractToByteArray();
        }
        

        /// <summary>
        /// Runs once per instance from a constructor, because sum and info are only ever added to
        /// and would double on a second pass.
        /// </summary>
        private void ExtractToByteArray()
        {
            try
            {
                string line;
                int lineCount = 0;
                using (StreamReader sr = new StreamReader(path))
                {
                    //Read S-Record file lines
                    while ((line = sr.ReadLine()) != null)
                    {
                        // One-based count of lines read, used in the checksum error text; an empty
                        // or one-character line makes Substring throw and ends parsing.
                        lineCount++;
                        string type;
                        int length;
                        int address;
                        int checksum;

                        //Read type as string
                        type = line.Substring(0, 2);
                        //Convert length for hex to Ints value
                        length = Convert.ToInt32(line.Substring(2,2), 16);
                        //Convert checksum from hex to Ints value
                        checksum = Convert.ToInt32(line.Substring(line.Length - 2, 2), 16);
                        // The count, address and data bytes and the checksum add up to 0xFF in the
                        // low byte.
                        for (int i = 2; i < line.Length - 2; i += 2)
                        {
                            checksum += Convert.ToInt32(line.Substring(i, 2), 16);
                        }
                        // For "S1030000FC", the sum starts at checksum FC and adds count 03 and
                        // address bytes 00 and 00, giving FF, so the line passes.
                        if (checksum % 0x100 != 0xFF)
                        {
                            throw new SRecordException("Checksum error in line: " + lineCount);
                        }

                        //Start to read some special values from line by type
                        switch (type)
                        {
                            // The count covers a 2-byte address plus the checksum, so length - 3
                            // text bytes follow from character 8; info starts as null, which
                            // concatenation treats as empty.
                            case "S0":      //Read Headerline
                                //Convert info from string to ascii value
                                for (int i = 0; i < (length - 2 - 1); i++)
                                {
                                    info += (char)Convert.ToInt32(line.Substring(8 + 2 * i, 2), 16);
                                }
                                break;
                            case "S1":      //Read data (address is 2 Bytes)
                                address = Convert.ToInt32(line.Substring(4, 4), 16);

                                // Data byte count is length minus 2 address bytes minus 1 checksum
                                // byte, and data starts after 2 type, 2 count and 4 address
                                // characters.
                                for (int i = 0; i < (length - 2 - 1); i++)
                                {
                                    //Read all data and save it to array
                                    data[(address - this.offset) + i] = (byte)Convert.ToInt32(line.Substring(8 + i * 2, 2), 16);
                                }
                                break;
                            case "S2":      //Read data (address is 3 Bytes)
                                address = Convert.ToInt32(line.Substring(4, 6), 16);

                                // Same as S1 but with a 3-byte address, so data starts at
                                // character 10 and there are length - 4 data bytes.
                                for (int i = 0; i < (length - 3 - 1); i++)
                                {
                                    //Read all data and save it to array
                                    data[(address - this.offset) + i] = (byte)Convert.ToInt32(line.Substring(10 + i * 2, 2), 16);
                                }
                                break;
                            case "S3":      //Read data (address is 4 Bytes)
                                // Convert.ToInt32 with base 16 reads 8 hex digits as two's
                                // complement, so addresses from 0x80000000 upward become negative.
                                address = Convert.ToInt32(line.Substring(4, 8), 16);

                                // Data starts at character 12, and there are length - 5 data
                                // bytes.
                                for (int i = 0; i < (length - 4 - 1); i++)
                                {
                                    //Read all data and save it to array
                                    data[(address - this.offset) + i] = (byte)Convert.ToInt32(line.Substring(12 + i * 2, 2), 16);
                                }
                                break;
                            //Ignore counter line
                            case "S5":
                                break;
                            //Save startaddress (address is 4 Bytes)
                            case "S7":
                                this.startingExecutionAddress = Convert.ToInt32(line.Substring(4, 8), 16);
                                break;
                            //Save startaddress (address is 3 Bytes)
                            case "S8":
                                this.startingExecutionAddress = Convert.ToInt32(line.Substring(4, 6), 16);
                                break;
                            //Save startaddress (address is 2 Bytes)
                            case "S9":
                                this.startingExecutionAddress = Convert.ToInt32(line.Substring(4, 4), 16);
                                break;
                            // Any other type, including S4 and S6 or a lowercase "s1", stops
                            // parsing.
                            default:
                                throw new SRecordException("Type of SRecord is unknown");
                        }
                    }
                }

                // Summed only after the whole file has been read, so the total covers both the
                // loaded data and the remaining 0xFF filler.
                for (int i = 0; i < this.sizeOfRom; i++)
                {
                    this.sum += data[i];
                }
            }
            catch (Exception e)
            {
                // Only the message is kept, so the checksum line number survives but the original
                // exception type and stack trace do not.
                throw new SRecordException(e.Message);
            }
        }
        /// <summary>
        /// Writes raw uppercase hex with no S-record framing: 128 bytes, which is 256 characters,
        /// per line.
        /// </summary>
        public void writeDataToFile(string savePath)
        {
            string writePackage = "";
            try
            {
                using (StreamWriter sw = new StreamWriter(savePath))
                {
                    // Integer division writes only whole rows; a 300-byte image gives 2 rows
                    // covering 256 bytes, and the last 44 bytes are not written.
                    int lines = this.data.Length / 128;
                    for (int z = 0; z < lines; z++)
                    {
                        for (int i = 0; i < 128; i++)
                        {
                            // "x2" gives two lowercase digits per byte, for example 0xAB becomes
                            // "ab", and ToUpper turns that into "AB".
                            writePackage += String.Format("{0:x2}", this.data[z * 128 + i]).ToUpper();
                        }
                        sw.WriteLine(writePackage);
                        writePackage = "";
                    }
                }
            }
            catch (Exception e)
            {
                throw new SRecordException(e.Message);
            }
        }
        public byte[] getFlashMemoryDump()
        {
            // Returns the internal array itself, so changes a caller makes alter this image, and
            // the stored sum is not recomputed.
            return this.data;
        }
        public Int32 getSum()
        {
            return this.sum;
        }
        public int getExecutionStartAddress()
        {
            return this.startingExecutionAddress;
        }
        public int getOffset()
        {
            return this.offset;
        }

    }
}
