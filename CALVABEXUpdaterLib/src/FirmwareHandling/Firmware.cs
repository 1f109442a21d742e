#region Using Directives

using System;
using CALVABEX.UpdaterLib.Exceptions;

#endregion

namespace CALVABEX.UpdaterLib.FirmwareHandling
{
    /// <summary>
    /// Serializable so that firmware descriptions can be stored or passed as whole values.
    /// </summary>
    [Serializable]
    public struct Firmware
    {

        /// <summary>
        /// Name of the device to check if the updater supports the device
        /// </summary>
        public string device;

        /// <summary>
        /// The version string for the log files
        /// </summary>
        public string version;

        /// <summary>
        /// The raw image bytes. The MCU factories slice it into blocks whose size the length must
        /// match.
        /// </summary>
        public byte[] data;
    }


}
