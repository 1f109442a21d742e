/*
 * Turns USB plug and unplug notifications into events naming the known devices now attached. The
 * single instance subscribes to the LibUsbDotNet notifier when it is built, and rescans through
 * forceCheck when a notification's ids match an entry known to UsbInfoHandler. The scan,
 * ConnectedDevices, merges libusb devices whose ids have a title with serial ports from the
 * registry's SERIALCOMM map, chosen by value-name prefix. forceCheck raises
 * SeveralCALVABEXDevicesConnected for two or more ports, CALVABEXDeviceConnected for exactly one,
 * and nothing for none.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.Linq;
using Microsoft.Win32;
using CALVABEX.UpdaterLib.Communication;

namespace CALVABEX.UsbHandlerLibrary
{
    public class UsbDeviceConnectedNotifyer
    {
        public event CALVABEXDeviceConnectedEventHandler CALVABEXDeviceConnected;
        public event CALVABEXSeveralDevicesConnectedEventHandler SeveralCALVABEXDevicesConnected;

        private IDeviceNotifier usbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();
        /// <summary>
        /// Created when the class is first used; the private constructor leaves getInstance's
        /// object as the only one.
        /// </summary>
        static UsbDeviceConnectedNotifyer instance = new UsbDeviceConnectedNotifyer();

        private UsbDeviceConnectedNotifyer()
        {
            usbDeviceNotifier.OnDeviceNotify += new EventHandler<DeviceNotifyEventArgs>(UsbDeviceNotify);
        }

        private void UsbDeviceNotify(object sender, DeviceNotifyEventArgs e)
        {
            // A null device, or ids with no title, means an empty name and no rescan.
            if (e.Device != null && !UsbInfoHandler.getInstance().getDeviceName(e.Device.IdVendor, e.Device.IdProduct).Equals(""))
            {   //defined Device VID and PID plugged in or out
                //check all connected devices
                forceCheck();
            }
        }

        public string[] AvailableDeviceNames
        {
            get { return UsbInfoHandler.getInstance().AvailableDeviceNames; }
        }

        /// <summary>
        /// Two attached devices with the same ids give two ports with the same title.
        /// </summary>
        private CommunicationPort[] checkLibUsbDevices()
        {
            List<CommunicationPort> ports = new List<CommunicationPort>();
            UsbRegDeviceList allDevices = UsbDevice.AllLibUsbDevices;

            foreach (UsbRegistry usbRegistry in allDevices)
            {
                string name = UsbInfoHandler.getInstance().getDeviceName(usbRegistry.Vid, usbRegistry.Pid);

                if ( !(name.Equals(""))) 
                {
                    ports.Add(CommunicationPort.getUsbPort(usbRegistry.Vid, usbRegistry.Pid, name));
                }
            }
            return ports.ToArray();
        }

        private CommunicationPort[] checkIfAuroraIsConnected()
        {
            // Together with the pause in the other registry check, each scan waits at least 100
            // ms.
            Thread.Sleep(50);   
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            if (registryKey != null)
            {
                // Each value's data is the COM port name passed to getSerialComPort, with the
                // value name used only for matching.
                string[] valueNameArray = registryKey.GetValueNames();
                //USB 4 nr devices seems to be like \Device\VCP6
                CommunicationPort[] ports = valueNameArray.Where(item => item.StartsWith(@"\Device\VCP")).Select(item => CommunicationPort.getSerialComPort((string)registryKey.GetValue(item), "Aurora")).ToArray();
                // ToArray has already run the query, so closing the key cannot cut off the
                // GetValue calls.
                registryKey.Close();
                return ports;
            }
            // An absent key yields an empty array, not null, so ConnectedDevices can AddRange it
            // directly.
            return new CommunicationPort[]{};
        }

        private CommunicationPort[] checkIfLunaBSRIsConnected()
        {
            Thread.Sleep(50);   //windows could need some time to register virtual serial USB devices after plugging them in
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            if (registryKey != null)
            {
                string[] valueNameArray = registryKey.GetValueNames();
                CommunicationPort[] ports = valueNameArray.Where(item => item.StartsWith(@"\Device\USBSER")).Select(item => CommunicationPort.getSerialComPort((string)registryKey.GetValue(item), "5SeriesBSR")).ToArray();
                registryKey.Close();
                return ports;
            }
            return new CommunicationPort[]{};
        }

        public static UsbDeviceConnectedNotifyer getInstance()
        {
            return instance;
        }

        /// <summary>
        /// forces a check of connected devices
        /// </summary>
        public void forceCheck()
        {
            // Read once, since each read rescans and pauses again.
            CommunicationPort[] ports = ConnectedDevices;

            // With no port found, or no handler attached, no event is raised.
            if (ports.Length > 1)
            {
                //send event with several devices
                SeveralCALVABEXDevicesConnected?.Invoke(ports);
            }
            else if (ports.Length == 1)
            {
                //send event with single device
                CALVABEXDeviceConnected?.Invoke(ports[0]);
            }
        }

        /// <summary>
        /// returns all currently connected devices
        /// </summary>
        public CommunicationPort[] ConnectedDevices
        {
            get
            {
                // Result order is libusb ports, then Aurora ports, then 5SeriesBSR ports; with one
                // port found, forceCheck passes it on.
                List<CommunicationPort> ports = new List<CommunicationPort>();
                //check All libusb devices 
                ports.AddRange(checkLibUsbDevices());
                ports.AddRange(checkIfAuroraIsConnected());
                ports.AddRange(checkIfLunaBSRIsConnected());

                return ports.ToArray();
            }
        }
    }

    public delegate void CALVABEXDeviceConnectedEventHandler(CommunicationPort port);
    public delegate void CALVABEXSeveralDevicesConnectedEventHandler(CommunicationPort[] ports);
}
