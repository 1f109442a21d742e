using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace CALVABEX.Microprocessor.Utils
{
    public class FirmwareFactory
    {
        /// <summary>
        /// Reads a firmware file that BinaryFormatter wrote from a Firmware struct.
        /// </summary>
        public static Firmware getInstance(string name)
        {
            using (Stream input = File.OpenRead(name))
            {
                return (Firmware)new BinaryFormatter().Deserialize(input);
            }
        }
    }
}
