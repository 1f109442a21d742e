/*
 * Serializable device and version strings plus the image bytes programFlash reads.
 */
namespace CALVABEX.Microprocessor
{


    [System.Serializable]
    public struct Firmware
   {
        public string device;
        public string version;
        public byte[] data;
    }
}
