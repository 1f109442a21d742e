using System;
using System.IO;

namespace CALVABEX.Microprocessor.Utils.Converter
{
    /// <summary>
    /// Holds a ROM image of sizeOfRom bytes, filled from the HEX file while the constructor runs.
    /// </summary>
    public class IntelHex
    {
        private byte[] data;
        private string path;
        private int sizeOfRom;

        public IntelHex(string pathToFile, int sizeOfRom)
        {
            path = pathToFile;
            this.sizeOfRom = sizeOfRom;
            // Every byte starts as 0xFF, so addresses no data record covers stay 0xFF in the dump.
            data = new byte[this.sizeOfRom];
            
            for (int i = 0; i < this.sizeOfRom; i++)
            {
                data[i] = 0xFF;
            }

            // Parsing runs inside the constructor, so a missing or bad file makes the constructor
            // throw IntelHexException.
            ExtractToByteArray();
        }

        // Wandelt die uebergebe Summe in 2er-Komplement um (funktioniert nur fuer 8Bit)
        private byte convertTo2Complement(uint sum)
        {
            Console.WriteLine(((byte)(~sum + 1)));
            // Only the low byte counts. Example: sum 0x100 gives ~0x100 + 1 = 0xFFFFFF00, low byte
            // 0x00, which means the record checks out.
            return ((byte)(~sum + 1));
        }

        // Ertrat die Daten des Intel Hex Formats in Byte Array
        private void ExtractToByteArray()
        {
            try
            {
                // Schreibe Intel Hex File in Bytearray
                using (System.IO.StreamReader sr = new System.IO.StreamReader(path))
                {
                    bool finish = false;
                    String line;
                    uint dataLength;
                    uint offsetAdress;
                    String recordType;
                    uint checkSum;
                    uint lineCount = 0;

                    // Lese alle Records
                    while (((line = sr.ReadLine()) != null) && (!finish))
					{
						// Counted from 1, so the number in the checksum error matches the file's
						// line numbering.
						lineCount++;

                        // Ueberpruefe ob erstes Zeichen ein ':'
						if(line.Substring(0,1).Equals(":"))
						{
                            // Byteanzahl
							dataLength = System.Convert.ToUInt32(line.Substring(1,2), 16);
                            // 16Bit Offset Adresse
                            offsetAdress = System.Convert.ToUInt32(line.Substring(3, 4), 16);
                            // Record Type
                            recordType = line.Substring(7, 2);
                            // Checksumme
                            checkSum = System.Convert.ToUInt32(line.Substring(line.Length-2, 2), 16);
                            Console.WriteLine("Checksumme: " + checkSum);
							
                            switch (recordType)
                            {
                                // Record bytes plus the checksum must add to 0 in the low byte.
                                // Example ":0100000041BE": 01+00+00+00+41 = 0x42, plus 0xBE gives
                                // 0x100, low byte 0.
                                case "00":
                                    // Berechnung der Checksumme:
                                    // Addiere alle Bytes die im Format enthalten sind, auﬂer den LSB der Summe

                                    uint sum = 0;
                                    // Byteanzahl
                                    sum += dataLength;
                                    // 16Bit Offset Adresse
                                    sum += (offsetAdress & 0xFF00) >> 8;
                                    // Adds the high and low address bytes separately, as they
                                    // appear in the record.
                                    sum += offsetAdress & 0xFF;
                                    // Record Type
                                    sum += System.Convert.ToUInt32(recordType, 16);

                                    // Kopie alle Daten
                                    for (int i = 0; i < dataLength; i++)
                                    {
                                        // Speichere Daten im Array
                                        data[offsetAdress + i] = (byte)(System.Convert.ToUInt32(line.Substring(9 + 2 * i, 2), 16));
                                        // Berechne Summe der Daten
                                        sum += data[offsetAdress + i];                                        
                                    }

                                    // Berechne Gesamtsumme
                                    sum += checkSum;

                                    // Ueberpruefe die Checksumme
                                    // Wandelt die Summe in zweier-komplement um, falls diese nicht 0 ist -> Fehler
                                    if (convertTo2Complement(sum) != 0)
                                    {
                                        // Falsche Checksumme wirft Exception
                                        throw new IntelHexException("Checksum error in line: " + lineCount);
                                    }

                                    // A data record ending beyond sizeOfRom makes the array index
                                    // throw, and the catch below turns that into an
                                    // IntelHexException.
                                    break;
                                
                                case "01":
                                    // Ende des Intel Hex Formates -> beende Schleife
                                    finish = true;

                                    break;

                                // Segment, linear and start address records are skipped, so each
                                // data record is placed by its 16-bit offset alone.
                                case "02": // Segment Adresse (x16) -> unbenutzt -> werden ignoriert
                                case "03":
                                case "04":
                                case "05":
                                    break;

                                default:
                                    throw new IntelHexException("Type of Intel Hex-Format is unknown");
                            }							
						}
						else
						{
							// An empty line also ends up here as an exception, because
							// Substring(0,1) throws on it.
							throw new IntelHexException("File format is corrupt!");
						}
                    }
                }

            }
            catch (Exception e)
            {
                // Every exception is rewrapped, including IntelHexException, and only its message
                // is kept.
                throw new IntelHexException(e.Message);
            }
        }
  
        public byte[] getFlashMemoryDump()
        {
            // Returns the internal array itself, so changes by the caller show up in this object.
            return data;
        }
    }
}
