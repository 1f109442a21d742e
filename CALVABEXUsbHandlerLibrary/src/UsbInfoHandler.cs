/*
 * Reads the known-device table once, from UsbDevices.xml beside the entry assembly, when the
 * singleton is built, then answers lookups by ids or title, returning an empty string instead of
 * null when nothing matches.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Reflection;

namespace CALVABEX.UsbHandlerLibrary
{
    public class UsbInfoHandler
    {
        CALVABEXDevice[] devices;
        static UsbInfoHandler instance = new UsbInfoHandler();

        private UsbInfoHandler()
        {
            FileInfo fi = new FileInfo(Assembly.GetEntryAssembly().Location);
            string path = System.IO.Path.Combine(fi.DirectoryName, "UsbDevices.xml");
            if (File.Exists(path))
            {
                XDocument doc = XDocument.Load(path);
                // A CALVABEXDevice element missing TITLE, VID or PID, or with a non-decimal
                // number, throws here and the singleton fails to initialize.
                devices = doc.Descendants("CALVABEXDevice").Select(dev => new CALVABEXDevice(dev.Element("TITLE").Value, int.Parse(dev.Element("VID").Value), int.Parse(dev.Element("PID").Value))).ToArray();
            }
            else
            {
                // No file means an empty table, so every device counts as unknown.
                devices = new CALVABEXDevice[0];
            }
        }

        public string[] AvailableDeviceNames
        {
            get
            {
                // Distinct keeps one title when several id pairs share it.
                return devices.Select(device => device.Title).Distinct().ToArray();
            }
        }

        public string getDeviceName(int vid, int pid)
        {
            // With duplicate ids the first entry wins; no match gives "".
            return
                (from device in devices
                 where (device.Vid == vid) && (device.Pid == pid)
                 select device.Title).FirstOrDefault() ?? "";
        }

        public string getDeviceIdentifyString(string deviceName)
        {
            foreach (CALVABEXDevice device in devices)
            {
                if (device.Title.Equals(deviceName))
                {
                    // Ids become four uppercase hex digits, e.g. vid 1240 and pid 10 give
                    // USB\VID_04D8&PID_000A; for a shared title only the first entry is used.
                    return @"USB\VID_" + string.Format("{0:X4}", device.Vid) + "&PID_" + string.Format("{0:X4}", device.Pid);
                }
            }

            return "";
        }


        public static UsbInfoHandler getInstance()
        {
            return instance;
        }
    }
}
