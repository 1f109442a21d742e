using System;
using System.IO;
using System.Runtime.Serialization;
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
                return (Firmware)new BinaryFormatter { Binder = new FirmwareBinder() }.Deserialize(input);
            }
        }

        /// <summary>
        /// Lets a firmware file make a Firmware struct alone; any other type is refused.
        /// </summary>
        private class FirmwareBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName != typeof(Firmware).FullName)
                {
                    throw new SerializationException("a firmware file can not hold " + typeName);
                }
                return typeof(Firmware);
            }
        }
    }
}
