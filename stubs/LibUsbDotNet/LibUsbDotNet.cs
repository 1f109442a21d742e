// Stand-in for the LibUsbDotNet library, which no registry here serves: only the types and
// members that the updater and the USB handler call. Its bus is the devices named in the
// environment variable USB_STANDIN_DEVICES as "VVVV:PPPP=path" pairs (hex ids) separated by ';';
// each path is a serial line on which a device stand-in answers, and a device is connected while
// its path exists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
    }

    public class UsbDevice : IUsbDevice
    {
        private UsbRegistry registry;
        private SerialPort line;

        internal UsbDevice(UsbRegistry registry)
        {
            this.registry = registry;
        }

        public static string LastErrorString { get; internal set; } = "";

        public static UsbRegDeviceList AllLibUsbDevices
        {
            get
            {
                UsbRegDeviceList list = new UsbRegDeviceList();
                foreach (UsbRegistry registry in UsbRegistry.Listed())
                {
                    if (File.Exists(registry.Path))
                    {
                        list.Add(registry);
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// The library's OpenUsbDevice gives a device that is already open, but the device returned
        /// here stays closed until Open is called, and until then SetConfiguration and
        /// ClaimInterface give false.
        /// </summary>
        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            foreach (UsbRegistry registry in AllLibUsbDevices)
            {
                if (registry.Vid == finder.Vid && registry.Pid == finder.Pid)
                {
                    return new UsbDevice(registry);
                }
            }
            return null;
        }

        public bool IsOpen
        {
            get { return line != null && line.IsOpen; }
        }

        public bool Open()
        {
            line = new SerialPort(registry.Path);
            line.Open();
            return true;
        }

        public bool Close()
        {
            line.Close();
            return true;
        }

        /// <summary>
        /// This and ClaimInterface ignore their argument and send no request to the device: they
        /// only report whether the serial line is open, where the library configures the device and
        /// claims the interface.
        /// </summary>
        public bool SetConfiguration(byte config)
        {
            return IsOpen;
        }

        public bool ClaimInterface(int interfaceID)
        {
            return IsOpen;
        }

        /// <summary>
        /// The endpoint ID is ignored, and writer and reader both use the one serial line, unlike
        /// the library, which opens the endpoint named.
        /// </summary>
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpointID)
        {
            return new UsbEndpointWriter(this);
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpointID)
        {
            return new UsbEndpointReader(this);
        }

        internal ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            try
            {
                line.WriteTimeout = timeout;
                line.Write(buffer, 0, buffer.Length);
                transferLength = buffer.Length;
                return ErrorCode.Success;
            }
            catch (TimeoutException)
            {
                return ErrorCode.IoTimedOut;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                return ErrorCode.IoSyncFailed;
            }
        }

        /// <summary>
        /// Waits up to timeout for the answer, then takes what follows it without a pause, as one
        /// transfer.
        /// </summary>
        internal ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            try
            {
                line.ReadTimeout = timeout;
                transferLength = line.Read(buffer, 0, buffer.Length);
                line.ReadTimeout = 50;
                while (transferLength < buffer.Length)
                {
                    transferLength += line.Read(buffer, transferLength, buffer.Length - transferLength);
                }
                return ErrorCode.Success;
            }
            catch (TimeoutException)
            {
                return transferLength > 0 ? ErrorCode.Success : ErrorCode.IoTimedOut;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                return ErrorCode.IoSyncFailed;
            }
        }
    }

    public class UsbEndpointWriter
    {
        private UsbDevice device;

        internal UsbEndpointWriter(UsbDevice device)
        {
            this.device = device;
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            return device.Write(buffer, timeout, out transferLength);
        }
    }

    public class UsbEndpointReader
    {
        private UsbDevice device;

        internal UsbEndpointReader(UsbDevice device)
        {
            this.device = device;
        }

        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            return device.Read(buffer, timeout, out transferLength);
        }
    }
}

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        Success = 0,
        IoSyncFailed = -1,
        IoTimedOut = -2
    }

    public enum ReadEndpointID : byte
    {
        Ep02 = 0x82
    }

    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01
    }

    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; private set; }
        public int Pid { get; private set; }
    }

    public class UsbRegistry
    {
        internal UsbRegistry(int vid, int pid, string path)
        {
            Vid = vid;
            Pid = pid;
            Path = path;
        }

        public int Vid { get; private set; }
        public int Pid { get; private set; }
        internal string Path { get; private set; }

        /// <summary>
        /// Every device that USB_STANDIN_DEVICES names, connected or not.
        /// </summary>
        internal static List<UsbRegistry> Listed()
        {
            List<UsbRegistry> listed = new List<UsbRegistry>();
            string devices = Environment.GetEnvironmentVariable("USB_STANDIN_DEVICES") ?? "";
            foreach (string entry in devices.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] idsAndPath = entry.Split(new[] { '=' }, 2);
                string[] ids = idsAndPath[0].Split(':');
                listed.Add(new UsbRegistry(int.Parse(ids[0], NumberStyles.HexNumber), int.Parse(ids[1], NumberStyles.HexNumber), idsAndPath[1]));
            }
            return listed;
        }
    }

    public class UsbRegDeviceList : List<UsbRegistry>
    {
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public class UsbDeviceNotifyInfo
    {
        internal UsbDeviceNotifyInfo(int idVendor, int idProduct)
        {
            IdVendor = idVendor;
            IdProduct = idProduct;
        }

        public int IdVendor { get; private set; }
        public int IdProduct { get; private set; }
    }

    /// <summary>
    /// Arrival and removal raise the same event here, because these arguments carry no EventType,
    /// which the library's DeviceNotifyEventArgs use to tell the two apart.
    /// </summary>
    public class DeviceNotifyEventArgs : EventArgs
    {
        internal DeviceNotifyEventArgs(UsbDeviceNotifyInfo device)
        {
            Device = device;
        }

        public UsbDeviceNotifyInfo Device { get; private set; }
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new PathNotifier();
        }

        /// <summary>
        /// Watches the listed paths and raises OnDeviceNotify when one appears or disappears.
        /// </summary>
        private class PathNotifier : IDeviceNotifier
        {
            private HashSet<string> present = new HashSet<string>();
            private Timer timer;

            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

            /// <summary>
            /// Devices already there when the notifier opens are not reported.
            /// </summary>
            public PathNotifier()
            {
                check(false);
                timer = new Timer(poll, null, 200, Timeout.Infinite);
            }

            private void poll(object state)
            {
                check(true);
                timer.Change(200, Timeout.Infinite);
            }

            private void check(bool notify)
            {
                foreach (UsbRegistry registry in UsbRegistry.Listed())
                {
                    string key = registry.Vid + ":" + registry.Pid + "=" + registry.Path;
                    bool changed = File.Exists(registry.Path) ? present.Add(key) : present.Remove(key);
                    if (changed && notify && OnDeviceNotify != null)
                    {
                        OnDeviceNotify(this, new DeviceNotifyEventArgs(new UsbDeviceNotifyInfo(registry.Vid, registry.Pid)));
                    }
                }
            }
        }
    }
}
