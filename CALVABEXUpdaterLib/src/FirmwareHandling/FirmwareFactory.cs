/*
 * Reads firmware images from disk. A .bin file holds a Firmware struct written with
 * BinaryFormatter, which serializeInstance produces. A .mot file is parsed by MotorolaSRecord into
 * a ROM-sized image. Reading a .bin file restricts the allowed type through FirmwareBinder, then
 * copies the device, version and data fields by name into a new struct.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;
using System.Reflection;
using CALVABEX.UpdaterLib.FirmwareHandling;
using System.Xml.Serialization;

namespace CALVABEX.UpdaterLib.FirmwareHandling
{
    public class FirmwareFactory
    {

        private FirmwareFactory() // no instance allowed;
        {
        }
        public static Firmware getInstance(String name)
        {
            // The file is closed in the finally block, whether reading succeeds or throws.
            Stream input = File.OpenRead(name);
            BinaryFormatter binFormatter = new BinaryFormatter();
            // Without this binder, the formatter would create whatever type the file names; with
            // it, only the two accepted Firmware names load.
            binFormatter.Binder = new FirmwareBinder();
            try
            {
                Object temp = binFormatter.Deserialize(input);
                Type firmwareType = temp.GetType();

                String device = "";
                String version = "";
                byte[] data = new byte[0];

                // GetFields returns the public instance fields. A field missing from the type
                // leaves its value as "" or an empty array.
                FieldInfo[] fieldInfos = firmwareType.GetFields();
                foreach (FieldInfo field in fieldInfos)
                {
                    if (field.Name.Equals("device"))
                    {
                        device = (String)field.GetValue(temp);
                    }
                    if (field.Name.Equals("version"))
                    {
                        version = (String)field.GetValue(temp);
                    }
                    if (field.Name.Equals("data"))
                    {
                        data = (byte[])field.GetValue(temp);
                    }
                }

                // The fields are assigned one by one into an unassigned local, which C# allows
                // only for a struct, so Firmware is a struct.
                Firmware firmware;
                firmware.device = device;
                firmware.version = version;
                firmware.data = data;
                return firmware;
            }
            catch (SerializationException e)
            {
                Console.WriteLine(e.Message);
                // The message is printed to the console and the same exception is passed on to the
                // caller.
                throw e;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw e;
            }
            finally
            {
                input.Close();
            }
        }

        /// <summary>
        /// Lets a firmware file make a Firmware struct alone, of this library or of the older
        /// device library, whose fields are the same; any other type is refused.
        /// </summary>
        private class FirmwareBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName != typeof(Firmware).FullName && typeName != "CALVABEX.Microprocessor.Firmware")
                {
                    throw new SerializationException("a firmware file can not hold " + typeName);
                }
                // Both accepted names load as this library's Firmware type.
                return typeof(Firmware);
            }
        }

        public static void serializeInstance(String path, Firmware firmware)
        {
            // Writing needs no binder; the struct is written as is.
            Stream output = File.Create(path);
            BinaryFormatter binFormatter = new BinaryFormatter();
            binFormatter.Serialize(output, firmware);
            output.Close();
        }

        public static byte[] getFirmwareData(String filepath, int sizeOfRom)
        {
            // The extension test is case-sensitive, so "FW.BIN" is refused. sizeOfRom is only used
            // for .mot files.
            if (filepath.EndsWith(".bin"))
            {
                return FirmwareFactory.getInstance(filepath).data;
            }
            else if (filepath.EndsWith(".mot"))
            {
                MotorolaSRecord mot = new MotorolaSRecord(filepath, sizeOfRom);
                return mot.Data;
            }
            else
            {
                // Any other extension fails before the file is opened.
                throw new IOException("Can only read .bin or .mot files");
            }
        }
    }
}
