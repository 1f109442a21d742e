/*
 * Declares Win32 entry points for copying a driver INF into the system store and installing it on
 * Plug and Play devices.
 */
using System;
using System.Runtime.InteropServices;

namespace CALVABEX.Driver
{
    public class Utils
    {
        /// <summary>
        /// Binds to the ANSI export, so paths are marshaled as ANSI strings.
        /// </summary>
        [DllImport("SETUPAPI.DLL", EntryPoint = "SetupCopyOEMInfA", CallingConvention = CallingConvention.StdCall)]
        public static extern Boolean SetupCopyOEMInf(string INFSourcePath, string OEMMediaLocation, uint OEMMediaType, uint CopyStyle, ref string InfDestinationName, uint InfDestNameSize, ref uint RequiredSize, ref string DestinationInfFileName);

        private enum SetupUOInfFlags : uint
        {
            NONE = 0,
            SUOI_FORCEDELETE = 0x0001
        }

        /// <summary>
        /// Returns true on success; rebootRequired reports whether a restart is needed.
        /// </summary>
        [DllImport("Newdev.dll", EntryPoint = "UpdateDriverForPlugAndPlayDevices")]
        public static extern Boolean UpdateDriverForPlugAndPlayDevices(IntPtr hwndParent, String hardwareId, String fullInfPath, int flags, out Boolean rebootRequired);

    }
}
