/*
 * Talks to a BSR device over a serial port. It reads the device's mode and version bytes, erases
 * it, and writes a firmware image page by page. Each low-level helper builds one Serialpacket on
 * the inherited serialPort, sends a command and reads a reply of fixed size. On a TimeoutException
 * or SerialpacketException the helper stores an error Message in the shared message field and
 * returns a sentinel (0x00, null, 0 or false) instead of throwing. connect runs the query path and
 * reports through bsrdataHandler or errorHandler. programming runs a state machine of mode check,
 * info read, chip erase, info re-read, flash write and finish, and ends in finishHandler or
 * errorHandler.
 */
namespace CALVABEX.Microprocessor
{
    using CALVABEX.Messaging;
    using System;
    using CALVABEX.SerialCommunication;
    using System.IO.Ports;
    using CALVABEX.Microprocessor.Utils;
    using System.Threading;
    using Type = CALVABEX.Messaging.Type;

    public class BSRFoot : Firmwaredownload
    {
        /// <summary>
        /// Matches the signature of BSRGui.bsrdataHandler, so bsrdataHandler can wrap that method
        /// in a Delegate for ISynchronizeInvoke.Invoke.
        /// </summary>
        private delegate void BSRDataHandlerCallback(BSRData bsrdata);

        /// <summary>
        /// connectToBSR sends this whole sequence as one command and reads the reply into a
        /// two-byte buffer.
        /// </summary>
        private static readonly byte[] Cmd_ConnectionString = {
            0x29, 0x30, 0x31,
            0x32, 0x33, 0x34,
            0x35};

        /// <summary>
        /// getNMVersion sends this whole sequence and expects a six-byte reply.
        /// </summary>
        private static readonly byte[] Cmd_GetNMVersion = {
            0x29, 0x33, 0x2A,
            0x30, 0x30, 0x30};

        /// <summary>
        /// Number of image bytes programFlash sends per page: 0x1C00 / 64 gives 112 pages per
        /// update.
        /// </summary>
        private const byte PageSize = 64;

        /// <summary>
        /// Single-byte command codes. Each helper below sends one of these as the first command
        /// byte, and most then read a reply of one to five bytes.
        /// </summary>
        private const byte Cmd_SetAdress = 0x40;        //64
        private const byte Cmd_MultiProgMode = 0x4D;    //77
        private const byte Cmd_PageWrite = 0x6D;        //109
        private const byte Cmd_ChipErase = 0x65;        //101
        private const byte Cmd_AppVersion = 0x45;
        private const byte Cmd_HWVersion = 0x48;
        private const byte Cmd_BootVersion = 0x42;
        private const byte Cmd_ReadProgMem = 0x52;
        private const byte Cmd_GetPageSize = 0x53;

        /// <summary>
        /// Mode commands. getMode's reply is compared against the ASCII letters noted in connect.
        /// </summary>
        private const byte Cmd_GetMode = 0x4A;
        private const byte Cmd_ProgMode = 0x50;
        private const byte Cmd_AppMode = 0x5A;

        /// <summary>
        /// Number of bytes of Firmware.data that programFlash writes: 7168, from byte offset 0
        /// through 0x1BFF.
        /// </summary>
        private const int APPFLASH = 0x1C00;

        /// <summary>
        /// Holds the latest error or result. Helpers overwrite it on failure and callers pass it on
        /// to errorHandler or finishHandler, so it never holds more than the last write.
        /// </summary>
        private Message message = null;

        public BSRFoot(ref SerialPort serialPort)
            : base(ref serialPort)
        {
        }

        public BSRFoot()
        {
        }

        /// <summary>
        /// Returns the one mode byte the device sends back. On a timeout or packet error it returns
        /// 0x00, which matches none of the letters that connect and programming test for.
        /// </summary>
        private byte getMode()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[1] { Cmd_GetMode };
                p.recBuffer = new byte[1];
                p.Send();
                p.Receive();
                return p.recBuffer[0];
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return 0x00;
        }

        /// <summary>
        /// Returns the six-byte reply, or null on failure. connect treats null as a failed
        /// connection.
        /// </summary>
        private byte[] getNMVersion()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = Cmd_GetNMVersion;
                p.recBuffer = new byte[6];
                p.Send();
                p.Receive();
                return p.recBuffer;
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Sends the connection sequence, receives into the two-byte buffer, and then returns
        /// whatever a further Receive(1) yields. It returns 0 on failure, and connect ignores the
        /// result.
        /// </summary>
        private int connectToBSR()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = Cmd_ConnectionString;
                p.recBuffer = new byte[2];
                p.Send();
                p.Receive();
                return p.Receive(1);
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return 0;
        }

        /// <summary>
        /// Returns the five-byte reply, or null on failure. The hardware and application revision
        /// getters below follow the same pattern with their own command bytes. programming fails if
        /// any of the three is null.
        /// </summary>
        private byte[] getBootloaderRevision()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[1] { Cmd_BootVersion };
                p.recBuffer = new byte[5];
                p.Send();
                p.Receive();
                return p.recBuffer;
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return null;
        }

        private byte[] getHardwareRevision()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[1] { Cmd_HWVersion };
                p.recBuffer = new byte[5];
                p.Send();
                p.Receive();
                return p.recBuffer;
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return null;
        }

        private byte[] getApplicationRevision()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[1] { Cmd_AppVersion };
                p.recBuffer = new byte[5];
                p.Send();
                p.Receive();
                return p.recBuffer;
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns a two-byte reply, or null on failure. Callers store it in BSRData but never
        /// require it to be non-null.
        /// </summary>
        private byte[] getPageSize()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[1] { Cmd_GetPageSize };
                p.recBuffer = new byte[2];
                p.Send();
                p.Receive();
                return p.recBuffer;
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return null;
        }

        /// <summary>
        /// The reply byte must be 0x06 for state 2 of programming to continue. The failure sentinel
        /// 0x00 therefore also stops the update.
        /// </summary>
        private byte doChipErase()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[1] { Cmd_ChipErase };
                p.recBuffer = new byte[1];
                p.Send();
                p.Receive();
                return p.recBuffer[0];
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return 0x00;
        }

        /// <summary>
        /// Returns the device's one-byte reply to the mode switch, or 0x00 on failure.
        /// finishBSRUpdate requires 0x06, while connect ignores the value.
        /// </summary>
        private byte setProgMode()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[] { Cmd_ProgMode };
                p.recBuffer = new byte[1];
                p.Send();
                p.Receive();
                return p.recBuffer[0];
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return 0x00;
        }

        private byte setAppMode()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[] { Cmd_AppMode };
                p.recBuffer = new byte[1];
                p.Send();
                p.Receive();
                return p.recBuffer[0];
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return 0x00;
        }

        /// <summary>
        /// Switches to app mode first. That call's result is discarded, and its failure only shows
        /// up in message because it catches its own exceptions. The return value is therefore the
        /// reply to the LED command alone.
        /// </summary>
        private byte setLedOn()
        {
            Serialpacket p;
            try
            {
                setAppMode();
                p = new Serialpacket(serialPort);
                p.command = new byte[2] { 0x6c, 0x31 }; // Cmd_LedOn
                p.recBuffer = new byte[1];
                p.Send();
                p.Receive();
                return p.recBuffer[0];
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return 0x00;
        }

        /// <summary>
        /// Sends the 16-bit address high byte first. For example, 0x1234 becomes the command {0x40,
        /// 0x12, 0x34}. It returns the one reply byte, which programFlash requires to be 0x06.
        /// </summary>
        private byte setStartAddress(ushort address)
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[3];
                p.command[0] = Cmd_SetAdress;
                p.command[1] = (byte)((address & 0xFF00) >> 8);
                p.command[2] = (byte)((address & 0x00FF));
                p.recBuffer = new byte[1];
                p.Send();
                p.Receive();
                return p.recBuffer[0];
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return 0x00;
        }

        /// <summary>
        /// Send-only: the receive buffer is empty and Receive is never called. It returns true as
        /// soon as Send completes without an exception.
        /// </summary>
        private bool setMultiProgMode(byte size)
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[2];
                p.command[0] = Cmd_MultiProgMode;
                p.command[1] = size;
                p.recBuffer = new byte[0];
                p.Send();
                return true;
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return false;
        }

        private int program(byte[] code)
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = code;
                p.recBuffer = new byte[5];
                p.Send();
                p.Receive();
                return p.recBuffer.Length;
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return 0;
        }

        /// <summary>
        /// Returns the device's reply to the page-write command. programFlash stops unless it is
        /// 0x06.
        /// </summary>
        private byte doPageWrite()
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[1] { Cmd_PageWrite };
                p.recBuffer = new byte[1];
                p.Send();
                p.Receive();
                return p.recBuffer[0];
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return 0x00;
        }

        /// <summary>
        /// Reuses one single-byte command array and sends each page byte as a separate packet, so a
        /// 64-byte page costs 64 sends. It then reads one five-byte reply and returns true without
        /// inspecting it. Only an exception yields false.
        /// </summary>
        private bool programPage(byte[] page)
        {
            Serialpacket p;
            try
            {
                p = new Serialpacket(serialPort);
                p.command = new byte[1];
                for (int i = 0; i < page.Length; i++)
                {

                    p.command[0] = page[i];
                    p.Send();
                }
                p.recBuffer = new byte[5];
                p.Receive();
                return true;
            }
            catch (TimeoutException)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.Error, e.Message);
            }
            return false;
        }

        /// <summary>
        /// o must be a string that FirmwareFactory.getInstance accepts; any other type throws
        /// InvalidCastException from the cast. For each page the order is: set address, enter
        /// multi-programming mode, stream the page, set the same address again, then issue the page
        /// write. Any address or write reply other than 0x06 replaces message with the timeout
        /// notice and aborts.
        /// </summary>
        private bool programFlash(Object o)
        {

            Firmware f = FirmwareFactory.getInstance((string)o);
            byte[] page;

            // address takes the values 0, 64, 128 … 7104, giving 112 iterations. The final step to
            // 7168 still fits in a ushort, so the loop ends normally.
            for (ushort address = 0; address < APPFLASH; address = (ushort)(address + PageSize))
            {
                // The device is given half the byte offset. For example, the page at byte 128 is
                // addressed as 64.
                if (setStartAddress((ushort)(address / 2)) != 0x06)
                {
                    message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                    return false;
                }

                setMultiProgMode(0x20);

                page = new byte[PageSize];
                for (int i = 0; i < page.Length; i++)
                {
                    // f.data must hold at least APPFLASH bytes. The last page reads indexes 7104
                    // through 7167, and a shorter array throws IndexOutOfRangeException here,
                    // which this method does not catch.
                    page[i] = f.data[address + i];
                }

                if (!programPage(page))
                {
                    return false;
                }

                // The address is set again before the write command, after the page bytes have
                // been streamed.
                if (setStartAddress((ushort)(address / 2)) != 0x06)
                {
                    message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                    return false;
                }

                if (doPageWrite() != 0x06)
                {
                    message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                    return false;
                }

                // Reports progress every 28 pages. Pages 0, 28, 56 and 84 give 0, 25, 50 and 75
                // percent. Page 112 is never reached, so state 5 of programming sets 100.
                if ((address / PageSize) % 28 == 0)
                {
                    setProgressbar((address / PageSize) / 28 * 25);
                    Console.WriteLine("Counter: " + address / PageSize);
                }

            }
            return true;
        }

        /// <summary>
        /// Sends three commands in a fixed order: app mode, programming mode, then LED on (which
        /// sends app mode once more itself). Each must answer 0x06. The first failure stops the
        /// sequence with the timeout notice.
        /// </summary>
        private bool finishBSRUpdate()
        {
            if (setAppMode() != 0x06)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                return false;
            }

            if (setProgMode() != 0x06)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                return false;
            }

            if (setLedOn() != 0x06)
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when device info was read and handed to the GUI. Every failure path
        /// reports through errorHandler before returning false.
        /// </summary>
        public bool connect()
        {
            byte mode = getMode();
            // A reply of a or c triggers a switch to programming mode and is then treated as p. As
            // a result, a, c and p all reach the else branch. Any other byte, including the 0x00
            // that getMode returns on failure, runs the query path.
            if (mode == 0x61 /*a*/)
            {
                setProgMode();
                mode = 0x70;        //p
            }
            if (mode == 0x63 /*c*/)
            {
                setProgMode();
                mode = 0x70;        //p
            }

            if (mode != 0x70 /*p*/)
            {
                BSRData bsrdata = new BSRData();
                bsrdata.nmVersion = getNMVersion();                         //check if NM version is present
                // The query order is kept as written: NM version, connection sequence, then the
                // revision and page-size reads.
                connectToBSR();
                bsrdata.bootloaderRevision = getBootloaderRevision();
                bsrdata.hardwareRevision = getHardwareRevision();
                bsrdata.applicationRevision = getApplicationRevision();
                bsrdata.pageSize = getPageSize();
                // Success needs only the NM version and bootloader revision. The hardware
                // revision, application revision and page size may still be null when passed to
                // the GUI.
                if ((bsrdata.nmVersion != null) && (bsrdata.bootloaderRevision != null))
                {
                    bsrdataHandler(bsrdata);
                    return true;
                }

                message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                errorHandler(message);
                return false;
            }
            else
            {
                message = new Message(Type.Error, Notice.ERROR_BSR_ISINTRANSPARENTMODE);
                errorHandler(message);
                return false;
            }

        }

        /// <summary>
        /// Runs until IsRunning is false, doing one state step per pass. States 0 to 5 advance on
        /// success and jump to 11 on any failure. State 10 reports success and state 11 reports
        /// message. Neither changes state, so if stopProgramming did not end IsRunning, the same
        /// handler would run on every pass.
        /// </summary>
        public override void programming(object o)
        {
            int state = 0;

            while (IsRunning)
            {

                switch (state)
                {
                    case 0:
                        // The device must already report p. Unlike connect, this step does not
                        // switch modes.
                        if (getMode() == 0x70 /*p*/)
                        {
                            state++;
                        }
                        else
                        {
                            message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                            state = 11;
                        }
                        break;

                    case 1:
                        // nmVersion is left null on purpose here. This step fails only if one of
                        // the three revisions is missing; the page size may be null.
                        BSRData bsrdata = new BSRData();
                        bsrdata.nmVersion = null;
                        bsrdata.bootloaderRevision = getBootloaderRevision();
                        bsrdata.hardwareRevision = getHardwareRevision();
                        bsrdata.applicationRevision = getApplicationRevision();
                        bsrdata.pageSize = getPageSize();
                        if ((bsrdata.applicationRevision == null) || (bsrdata.bootloaderRevision == null) || (bsrdata.hardwareRevision == null))
                        {
                            message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                            state = 11;
                            break;
                        }

                        bsrdataHandler(bsrdata);
                        state++;
                        break;

                    case 2:
                        // Any reply other than 0x06 aborts, and that includes the 0x00 returned
                        // when the packet fails.
                        if (doChipErase() != 0x06)
                        {
                            message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                            state = 11;
                            break;
                        }
                        state++;
                        break;

                    case 3:
                        // Reads the same info again after the erase and passes it to the GUI
                        // again, under the same null checks as state 1.
                        bsrdata = new BSRData();
                        bsrdata.nmVersion = null;
                        bsrdata.bootloaderRevision = getBootloaderRevision();
                        bsrdata.hardwareRevision = getHardwareRevision();
                        bsrdata.applicationRevision = getApplicationRevision();
                        bsrdata.pageSize = getPageSize();
                        if ((bsrdata.applicationRevision == null) || (bsrdata.bootloaderRevision == null) || (bsrdata.hardwareRevision == null))
                        {
                            message = new Message(Type.Error, Notice.ERROR_BSR_TIMEOUT);
                            state = 11;
                            break;
                        }

                        bsrdataHandler(bsrdata);
                        state++;
                        break;

                    case 4:
                        // programFlash has already set message when it fails, so state 11 reports
                        // that message unchanged.
                        if (!programFlash(o))
                        {
                            state = 11;
                            break;
                        }
                        state++;
                        break;

                    case 5:
                        if (!finishBSRUpdate())
                        {
                            state = 11;
                            break;
                        }
                        // The flash loop stops its progress reports at 75 percent, so 100 is set
                        // only after the finish sequence succeeds.
                        setProgressbar(100);
                        state = 10;
                        break;

                    case 10:
                        message = new Message(Type.Info, Notice.MESSAGE_BSR_SUCCESSFULUPDATE);
                        finishHandler(message);
                        stopProgramming();
                        break;

                    case 11:
                        errorHandler(message);
                        stopProgramming();
                        break;
                    default:
                        break;
                }

            }
        }

        /// <summary>
        /// Marshals the data onto the GUI's thread through ISynchronizeInvoke.Invoke, which waits
        /// for the handler to return. If father is null, the data is dropped. If father does not
        /// implement BSRGui, the cast throws InvalidCastException.
        /// </summary>
        public void bsrdataHandler(BSRData bsrdata)
        {
            if (father != null)
            {
                father.Invoke(new BSRDataHandlerCallback(((BSRGui)father).bsrdataHandler), new object[] { bsrdata });
            }
        }
    }

    /// <summary>
    /// Each field holds a raw device reply exactly as returned by a query helper. A field is null
    /// when that query failed.
    /// </summary>
    public struct BSRData
    {
        public byte[] nmVersion;
        public byte[] bootloaderRevision;
        public byte[] hardwareRevision;
        public byte[] applicationRevision;
        public byte[] pageSize;
    }

    /// <summary>
    /// A GUI that also accepts BSR device info. bsrdataHandler casts father to this interface.
    /// </summary>
    public interface BSRGui : GuiSync
    {
        void bsrdataHandler(BSRData bsrData);
    }
}
