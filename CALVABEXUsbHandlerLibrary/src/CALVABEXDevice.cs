/*
 * Holds one known device read from UsbDevices.xml: its title plus vendor and product ids, set once
 * at construction and exposed read-only.
 */
namespace CALVABEX.UsbHandlerLibrary
{
    internal class CALVABEXDevice
    {
        private string title;

        public string Title
        {
            get { return title; }
        }

        private int vid;

        public int Vid
        {
            get { return vid; }
        }

        private int pid;

        public int Pid
        {
            get { return pid; }
        }

        public CALVABEXDevice(string title, int vid, int pid)
        {
            this.title = title;
            this.vid = vid;
            this.pid = pid;
        }
    }
}
