/*
 * Drives an embroidery module over a serial port in three ways: a firmware download into its SRAM,
 * six-byte checksummed OM01 frames, and single-byte commands for motion, sensor tests, EEPROM
 * access and hoop detection. The download runs as a numbered state machine in programming. Each
 * private step there exchanges bytes and compares the echo or acknowledgment, and on failure it
 * leaves an error in the shared message field for step 11 to report. setNewBaudrate leaves the
 * port at 115200, while clrSRMtoOM01Mode sets it to 19200 before its OM01 frame. Most void command
 * methods report their outcome through sendMessage, which forwards to the GUI accepted by
 * registerGUI.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Drawing;
using CALVABEX.Messaging;
using CALVABEX.SerialCommunication;
using CALVABEX.Microprocessor.Utils;
using Type = CALVABEX.Messaging.Type;

namespace CALVABEX.Microprocessor
{
    /// <summary>
    /// Extends Firmwaredownload, from which it uses serialPort, IsRunning, father, setProgressbar,
    /// stopProgramming and registerGUI. Results only reach a screen once a CommandGuiSync has been
    /// registered.
    /// </summary>
    public class EMB : Firmwaredownload
    {
        // Constants
        // 0x41 (A) Bios activ
        private const int BIOS_Activ = 0x41;
        // 0x43 (C) Calibrate
        private const int CALIBRATE = 0x43;
        // '0x44' (D)
        private const int SRM_DATA = 0x44;
        // '0x45' (E)
        private const int GET_EEPROM_PARAMETERS = 0x45;
        // '0x46' (F)
        private const int WHATFRAMECODE = 0x46;
        // '0x48' (H)
        private const int WRITE_EEPROM = 0x48;
        // '0x49' (I)
        private const int SW_VERSIONS = 0x49;
        // '0x4C' (L)
        private const int LIGHTSWITCHES = 0x4C;
        // '0x4D' (M)
        private const int MOTORTEST = 0x4D;
        // '0x4E' (N)
        private const int NOT_OK = 0x4E;
        // '0x4F' (O)
        private const int OK = 0x4F;
        // '0x50' (P)
        private const int TOPARKPOSITION = 0x50;
        // `0x70` (p)
        private const int TOPACKPOSITION = 0x70;
        // '0x51' (Q)
        private const int UNDEFINED = 0x51;
        // '0x71' (q)
        private const int DauerlaufStop = 0x71;
        // '0x52' (R)
        private const int Lese32Bytes = 0x52;
        // '0x72' (r)
        private const int Lese1Byte = 0x72;
        // '0x53' (S)
        private const int INPUTSIGNALS = 0x53;
        // '0x77' (w)
        private const int Schreibe1Byte = 0x77;
        // '0x57' (W)
        private const int SchreibeXBytes = 0x57;
        // '0x78' (x)
        private const int XSensorTest = 0x78;
        // '0x79' (y)
        private const int YSensorTest = 0x79;
        // '0x58' (X)
        private const int XAchseDauerlauf = 0x58;
        // '0x59' (Y)
        private const int YAchseDauerlauf = 0x59;
        // '0x5A' (Z)
        private const int XundYAchseDauerlauf = 0x5A;

        // **************************************************************
        //  OM01 Protocol
        // **************************************************************
        private const int ERROR_OCCURED = 0x21;

        // Commandos
        private const int ocnGetDeviceState = 0x31; // old command get input port
        private const int ocnSendDeviceState = 0x32; // old command send input port
        private const int ocnGetVersion = 0x33;
        private const int ocnSendVersion = 0x34;
        private const int ocnClrSRMtoOM1Mode = 0x37; // clear embroidery program and restart OM01 Protocol
        private const int ocnAckClrSRMtoOM1Mode = 0x38;
        private const int ocnNMTransmitOff = 0x5A;
        private const int ocnAckNMTransmitOff = 0x5B;
        private const int ocnNMTransmitOn = 0x5C;
        private const int ocnAckNMTransmitOn = 0x5D;
        private const int ocnSetNMtoOM1Mode = 0x5E;
        private const int ocnAckNMtoOM1Mode = 0x5F;
        private const int ocnClrNMtoOM1Mode = 0x60;
        private const int ocnAckClrNMtoOM1Mode = 0x61;

        // Adressen
        private const int EmbroideryModule = 0x28;
        private const int SewingMachine = 0x29;
        private const int Computer = 0x2A;

        /// <summary>
        /// Shared outcome slot. The private download steps, XStart, YStart, XYStart, testXSensor,
        /// testYSensor and getInfo(object) write it, and programming reads it in step 11, so a
        /// failing step must set it before returning false. The OM01 methods and several others
        /// declare a local named message that hides this field.
        /// </summary>
        Message message = null;
    
        /// <summary>
        /// Hands the port to the base class by reference; every exchange below goes through the
        /// inherited serialPort.
        /// </summary>
        public EMB(ref SerialPort serialPort):base(ref serialPort)
        {

        }

        public EMB()
        {

        }

        /// <summary>
        /// Accepts only a CommandGuiSync, because finishCommandHandler and errorCommandHandler cast
        /// father to that interface. Any other GuiSync throws a plain Exception and nothing is
        /// registered.
        /// </summary>
        public void registerGUI(GuiSync father)
        {
            if (father is CommandGuiSync)
            {
                base.registerGUI(father);
            }
            else
            {
                throw new Exception("GUI muss das Interface CommandGuiSync implementieren!");
            }
        }

        /// <summary>
        /// Runs the download as a state machine on the calling thread, with o being the string
        /// passed to FirmwareFactory.getInstance in step 5. Steps 0 to 6 run in order and each
        /// advances only if its exchange succeeds; any failure jumps to step 11, and step 6 jumps
        /// straight to 10. Progress goes 0 after the entry command, 1 after the BIOS test, 2 after
        /// the parameters, 4 to 97 during the block transfer, then 100.
        /// </summary>
        public override void programming(object o)
        {
            int step = 0;
            while(IsRunning)
            {
                switch(step)
                {
                    // The first exchange runs at whatever rate the port already has; the rate
                    // change comes only in step 1.
                    case 0: 
                        if(!entryCommand())
                        {
                            step = 11;
                            break;
                        }
                        setProgressbar(0);
                        step++;
                        break;
                    case 1:
                        if(!setNewBaudrate())
                        {
                            step = 11; 
                            break;
                        }
                        step++; 
                        break;
                    case 2: 
                        if(!testBIOS())
                        {
                            step = 11; 
                            break;
                        }
                        setProgressbar(1);
                        step++;
                        break;
                    case 3: 
                        if(!setProgrammingParameter())
                        {
                            step = 11; 
                            break;
                        }
                        setProgressbar(2);
                        step++;
                        break;
                    case 4:
                        if(!checkIfWriteable())
                        {
                            step = 11;
                            break;
                        }
                        step++;
                        break;
                    case 5: 
                        if(!downloadIntoSRAM(o))
                        {
                            step = 11;
                            break;
                        }
                        step++; 
                        break;
                    case 6: 
                        if(!eofcommunication())
                        {
                            step = 11;
                            break;
                        }
                        setProgressbar(100);
                        step = 10;
                        break;
                    // Step 10 replaces any stored message with a success "Connected" before
                    // reporting. Both 10 and 11 call stopProgramming, and the loop ends only once
                    // IsRunning turns false.
                    case 10:
                        message = new Message(Type.success, "Connected");
                        finishCommandHandler(message);
                        stopProgramming();
                        break;
                    // Reports the error the failing step left in the message field.
                    case 11: 
                        errorCommandHandler(message);
                        stopProgramming();
                        break;
                }
            }
        }

        /// <summary>
        /// Opens the exchange with GET_EEPROM_PARAMETERS followed by 0x42 and accepts only a single
        /// OK byte in reply. Any other byte sets ERROR_EMB_ENTRYCOMMAND, while timeouts and packet
        /// errors set their own messages and also return false.
        /// </summary>
        private bool entryCommand()
        {
            Serialpacket packet;
            try
            {
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { GET_EEPROM_PARAMETERS, 0x42 };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] == OK)
                {
                    return true;
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_ENTRYCOMMAND);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Separate from the public getInfo(object). It sends 0x56 and expects the echo 0x56
        /// followed by two bytes that are compared against ocnGetDeviceState and ocnSendVersion. A
        /// reply that fails the test sets ERROR_EMB_FIRMWARENOTSUPPORTED.
        /// </summary>
        private bool getInfo()
        {
            Serialpacket packet;
            try
            {
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { 0x56 };
                packet.recBuffer = new byte[] { 0x00, 0x00, 0x00 };
                packet.Send();
                packet.Receive();
                // A reply of 0x56, 0x31, 0x00 passes, because byte 1 alone meets the second
                // alternative whatever byte 2 holds.
                if ( (packet.recBuffer[0] == 0x56) && 
                    ( (packet.recBuffer[1] == ocnGetDeviceState && packet.recBuffer[2] >= ocnSendVersion) ||
                    packet.recBuffer[1] >= ocnGetDeviceState) )
                {
                    return true;
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_FIRMWARENOTSUPPORTED);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Three single-byte exchanges, 0x4A, 0x30 and 0x32, must each come back as their own echo
        /// at the current rate before the port is switched. A wrong echo returns false with
        /// ERROR_EMB_TIMEOUT even though a byte did arrive.
        /// </summary>
        private bool setNewBaudrate()
        {
            Serialpacket packet;
            try
            {
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { 0x4A };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] != 0x4A) {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                    return false;
                }
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { 0x30 };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] != 0x30)
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                    return false;
                }
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { 0x32 };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] != 0x32)
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                    return false;
                }
                // Switches the local port to 115200 after the third echo. The 300 ms pause comes
                // before the three bytes that follow are read at the new rate.
                serialPort.BaudRate = 115200;
                Thread.Sleep(300);
                packet = new Serialpacket(serialPort);
                packet.recBuffer = new byte[] { 0x00, 0x00, 0x00 };
                // Reads byte by byte straight from the port, not through Serialpacket, and expects
                // 0x42, OK and INPUTSIGNALS in that order. A read that runs past the port's
                // ReadTimeout lands in the TimeoutException handler.
                serialPort.Read(packet.recBuffer, 0, 1); // needs for some reason this read command see above "recBuffer = {}" 
                serialPort.Read(packet.recBuffer, 1, 1); // needs for some reason this read command see above "recBuffer = {}" 
                serialPort.Read(packet.recBuffer, 2, 1); // needs for some reason this read command see above "recBuffer = {}" 
                if (packet.recBuffer[0] == 0x42 && packet.recBuffer[1] == OK && packet.recBuffer[2] == INPUTSIGNALS)
                {
                    // Answers with GET_EEPROM_PARAMETERS and 0x42 as two separate writes with a 1
                    // ms gap; entryCommand sends the same pair as one packet. It then waits 100 ms
                    // before testBIOS uses the port, and no reply is read here.
                    serialPort.Write(new byte[] { GET_EEPROM_PARAMETERS }, 0, 1);
                    Thread.Sleep(1);
                    serialPort.Write(new byte[] { 0x42 }, 0, 1);
                    Thread.Sleep(100);
                    return true;
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Sends 0x4B and expects a single OK, read with Receive(1). A wrong byte is reported as
        /// ERROR_EMB_SETNEWBAUDRATE rather than with a message of its own.
        /// </summary>
        private bool testBIOS()
        {
            Serialpacket packet;
            try
            {
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { 0x4B };
                packet.Send();
                packet.recBuffer = new byte[] { 0x00 };
                packet.Receive(1);
                if (packet.recBuffer[0] == OK)
                {
                    return true;
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_SETNEWBAUDRATE);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Sends TOPARKPOSITION, 0x42, 0x32 and 0x30 one at a time. Each must be echoed back
        /// unchanged before the next is sent, and the first mismatch stops the sequence with
        /// ERROR_EMB_TIMEOUT.
        /// </summary>
        private bool setProgrammingParameter()
        {
            Serialpacket packet;
            try
            {
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { TOPARKPOSITION };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] != TOPARKPOSITION)
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                    return false;
                }
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { 0x42 };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] != 0x42)
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                    return false;
                }
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { 0x32 };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] != 0x32)
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                    return false;
                }
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { 0x30 };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] == 0x30)
                {
                    return true;
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Sends nothing and only waits for two bytes, OK then GET_EEPROM_PARAMETERS. programming
        /// calls it once before the first block and downloadIntoSRAM once after every block, so the
        /// module must send this pair unprompted at each of those points. A different pair sets
        /// ERROR_EMB_ADDRESSNOTWRITEABLE.
        /// </summary>
        private bool checkIfWriteable()
        {
            Serialpacket packet;
            try
            {
                packet = new Serialpacket(serialPort);
                packet.recBuffer =  new byte[] { 0x00, 0x00 };
                packet.Receive();
                if((packet.recBuffer[0] == OK) && (packet.recBuffer[1] == GET_EEPROM_PARAMETERS))
                {
                    return true;
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_ADDRESSNOTWRITEABLE);
                    return false;
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Announces a block with YAchseDauerlauf, waits for that byte to be echoed, then sends the
        /// block bytes in one packet without reading an answer. That answer is read by the
        /// checkIfWriteable call that follows in downloadIntoSRAM.
        /// </summary>
        private bool nextDataBlock(byte[] block)
        {
            Serialpacket packet;
            try
            {
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { YAchseDauerlauf };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] != YAchseDauerlauf)
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                    return false;
                }
                packet = new Serialpacket(serialPort);
                packet.command = block;
                packet.Send();
                return true;
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Copies 32768 bytes of firmware.data in 128 blocks of 256, with i stepping by 256. The
        /// data array must hold at least 32768 bytes: a shorter array throws
        /// IndexOutOfRangeException, which this method does not catch. o must be a string, or the
        /// cast throws InvalidCastException.
        /// </summary>
        private bool downloadIntoSRAM(object o)
        {
            Firmware firmware = FirmwareFactory.getInstance((string)o);
            byte[] block;
            for (int i = 0; i < 32768; i += 256)
            {
                block = new byte[256];
                for (int j = 0; j < block.Length; j++)
                {
                    block[j] = firmware.data[i + j];
                }
                if (!nextDataBlock(block))
                {
                    return false;
                }

                // Each block must be acknowledged before the next announcement. Returning here
                // leaves the message set by the failing call for step 11.
                if (!checkIfWriteable())
                {
                    return false;
                }

                // Updates progress on every fourth block. Block 0 gives 4, block 4 gives 7, and
                // the last update, at block 124, gives 4 + 31 * 3 = 97, leaving the jump to 100
                // for step 6.
                if (((i / 256) % 4) == 0)
                {
                    setProgressbar(4 + (((i / 256) / 4) * 3));
                }
            }
            return true;
        }

        /// <summary>
        /// Ends the download with NOT_OK and then INPUTSIGNALS, each of which must be echoed. A
        /// wrong echo in either exchange sets ERROR_EMB_SENDEOFCOMMAND.
        /// </summary>
        private bool eofcommunication()
        {
            Serialpacket packet;
            try
            {
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { NOT_OK };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] != NOT_OK)
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_SENDEOFCOMMAND);
                    return false;
                }
                packet = new Serialpacket(serialPort);
                packet.command = new byte[] { INPUTSIGNALS };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive();
                if (packet.recBuffer[0] == INPUTSIGNALS)
                {
                    return true;
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_SENDEOFCOMMAND);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return false;
        }


        /// <summary>
        /// XORs the first five bytes, so data needs at least five. Byte 5 and beyond are ignored,
        /// which lets the same method build an outgoing frame and verify a six-byte reply. For
        /// 0x29, 0x5C, 0x2A, 0x00, 0x00 the running value is 0x75, then 0x5F.
        /// </summary>
        private byte checksum(byte[] data)
        {
            byte cs = 0;
            for (int i = 0; i < 5; i++)
            {
                cs ^= data[i];
            }
            return cs;
        }

        /// <summary>
        /// Builds the six-byte OM01 frame: receiver, command, sender, data1, data2, checksum. The
        /// checksum is filled in after the first five bytes are set, and the reply read back is
        /// exactly six bytes. Exceptions from Send and Receive reach the caller, which maps them to
        /// messages.
        /// </summary>
        private byte[] sendOM01Command(byte receiver, byte command, byte sender, byte data1, byte data2)
        {
            Serialpacket packet = new Serialpacket(serialPort);
            packet.command = new byte[] { receiver, command, sender, data1, data2, 0x00 };
            packet.command[5] = checksum(packet.command);
            packet.recBuffer = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            packet.Send();
            packet.Receive();
            return packet.recBuffer;
        }

        // Enable cyclic transmission of device state
        public Message setNMTransmitOn()
        {
            // Returns null when the module acknowledges and an error Message otherwise, so callers
            // test for null rather than for Type.success. The reply must pass its checksum and
            // then read Computer, ocnAckNMTransmitOn, SewingMachine in its first three bytes;
            // bytes 3 and 4 are not checked.
            Message message = null;
            byte[] recBuffer;
            try
            {
                recBuffer = sendOM01Command(SewingMachine, ocnNMTransmitOn, Computer, 0, 0);
                // The checksum is tested before the address bytes, so a corrupted reply always
                // yields ERROR_EMB_BADCHECKSUM, never ERROR_EMB_BADANSWER.
                if (recBuffer[5] != checksum(recBuffer))
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_BADCHECKSUM);
                    return message;
                }
                else
                {
                    if (recBuffer[0] == Computer && recBuffer[1] == ocnAckNMTransmitOn && recBuffer[2] == SewingMachine)
                    {
                        return null;
                    }
                    else
                    {
                        message = new Message(Type.error, Notice.ERROR_EMB_BADANSWER);
                        return message;
                    }
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return message;
        }

        // Change protocol from SEP to OM01
        public Message setNMtoOM01Mode()
        {
            // Same null-on-success contract as setNMTransmitOn, with ocnSetNMtoOM1Mode sent to
            // SewingMachine and ocnAckNMtoOM1Mode expected back.
            Message message = null;
            byte[] recBuffer;
            try
            {
                recBuffer = sendOM01Command(SewingMachine, ocnSetNMtoOM1Mode, Computer, 0, 0);
                if (recBuffer[5] != checksum(recBuffer))
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_BADCHECKSUM);
                    return message;
                }
                else
                {
                    if (recBuffer[0] == Computer && recBuffer[1] == ocnAckNMtoOM1Mode && recBuffer[2] == SewingMachine)
                    {
                        return null;
                    }
                    else
                    {
                        message = new Message(Type.error, Notice.ERROR_EMB_BADANSWER);
                        return message;
                    }
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return message;
        }

        // Request version of embroidery module software version
        public Message getVersion()
        {
            // Unlike the set methods, success returns a Message carrying the version, built from
            // reply bytes 3 and 4 as decimal numbers, so 2 and 15 give "v2.15".
            Message message = null;
            byte[] recBuffer;
            try
            {
                recBuffer = sendOM01Command(SewingMachine, ocnGetVersion, Computer, 0, 0);
                if (recBuffer[5] != checksum(recBuffer))
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_BADCHECKSUM);
                    return message;
                }
                else
                {
                    if (recBuffer[0] == Computer && recBuffer[1] == ocnSendVersion && recBuffer[2] == SewingMachine)
                    {
                        message = new Message(Type.success, "v" + recBuffer[3] + "." + recBuffer[4]);
                        return message;
                    }
                    else
                    {
                        message = new Message(Type.error, Notice.ERROR_EMB_BADANSWER);
                        return message;
                    }
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return message;
        }

        // Disable cyclic transmission of device state
        public Message setNMTransmitOff()
        {
            // Mirror of setNMTransmitOn with ocnNMTransmitOff and its acknowledgment; null means
            // accepted.
            Message message = null;
            byte[] recBuffer;
            try
            {
                recBuffer = sendOM01Command(SewingMachine, ocnNMTransmitOff, Computer, 0, 0);
                if (recBuffer[5] != checksum(recBuffer))
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_BADCHECKSUM);
                    return message;
                }
                else
                {
                    if (recBuffer[0] == Computer && recBuffer[1] == ocnAckNMTransmitOff && recBuffer[2] == SewingMachine)
                    {
                        return null;
                    }
                    else
                    {
                        message = new Message(Type.error, Notice.ERROR_EMB_BADANSWER);
                        return message;
                    }
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return message;
        }

        // Request device state of embroidery module
        public Message getDeviceState()
        {
            // Addresses EmbroideryModule rather than SewingMachine. A valid reply with bit 0x80 of
            // byte 4 clear gives ERROR_EMB_NEEDLEDOWN, and with that bit set gives success
            // "FirmwareIsDown".
            Message message = null;
            try
            {
                byte[] recBuffer = sendOM01Command(EmbroideryModule, ocnGetDeviceState, Computer, 0, 0);
                if (recBuffer[5] != checksum(recBuffer))
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_BADCHECKSUM);
                    return message;
                }
                else
                {
                    if (recBuffer[0] == Computer && recBuffer[1] == ocnSendDeviceState && recBuffer[2] == EmbroideryModule)
                    {
                        
                        if ((recBuffer[4] & 0x80) == 0)
                        {
                            message = new Message(Type.error, Notice.ERROR_EMB_NEEDLEDOWN);
                            return message;
                        }
                        message = new Message(Type.success, "FirmwareIsDown");
                    }
                    else
                    {
                        message = new Message(Type.error, Notice.ERROR_EMB_BADANSWER);
                        return message;
                    }
                }
            }
            catch (TimeoutException)
            {
                // A timeout or packet error returns a success Message with "FirmwareIsNotDown"
                // rather than an error, so callers must read the text, not only the type.
                message = new Message(Type.success, "FirmwareIsNotDown");
            }
            catch (SerialpacketException)
            {
                message = new Message(Type.success, "FirmwareIsNotDown");
            }
            return message;
        }

        // Reset en- and dedesign buffer of embroidery module and set protocol from SRM to OM01
        public Message clrSRMtoOM01Mode()
        {
            // Waits 500 ms and sets the port to 19200 before its frame, undoing the 115200 that
            // setNewBaudrate leaves behind. The rate stays at 19200 whatever the reply. Null means
            // the module answered with ocnAckClrSRMtoOM1Mode.
            Message message = null;
            Thread.Sleep(500);
            serialPort.BaudRate = 19200;
            byte[] recBuffer;
            try
            {
                recBuffer = sendOM01Command(EmbroideryModule, ocnClrSRMtoOM1Mode, Computer, 0, 0);
                if (recBuffer[5] != checksum(recBuffer))
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_BADCHECKSUM);
                    return message;
                }
                else
                {
                    if (recBuffer[0] == Computer && recBuffer[1] == ocnAckClrSRMtoOM1Mode && recBuffer[2] == EmbroideryModule)
                    {
                        return null;
                    }
                    else
                    {
                        message = new Message(Type.error, Notice.ERROR_EMB_BADANSWER);
                        return message;
                    }
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            return message;
        }



    /* 
=============================================
old Commands
=============================================
*/
        private byte sendOldCommand(byte cmd)
        {
            // Sends one command byte and returns the single reply byte. Timeouts and packet errors
            // propagate to the caller, which turns them into messages.
            Serialpacket packet = new Serialpacket(serialPort);
            packet.command = new byte[] { cmd };
            packet.recBuffer = new byte[] { 0x00 };
            packet.Send();
            packet.Receive();

            return packet.recBuffer[0];
        }

        /// <summary>
        /// Routes a Type.success message to finishCommandHandler and any other type to
        /// errorCommandHandler. message must not be null, since getType is called on it.
        /// </summary>
        private void sendMessage(Message message)
        {
            if(message.getType() == Type.success)
            {
                finishCommandHandler(message);
            }
            else
            {
                errorCommandHandler(message);
            }
        }

        /// <summary>
        /// XStart, YStart and XYStart differ only in the byte sent and the success text. A reply of
        /// 0x06 counts as started, and any other byte is reported as ERROR_EMB_TIMEOUT. They store
        /// the result in the shared message field before sending it.
        /// </summary>
        public void XStart(object o)
        {
            try
            {
                byte value = sendOldCommand(XAchseDauerlauf);
                if (value == 0x06)
                {
                    message = new Message(Type.success, "XStart");
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);            
        }

        /// <summary>
        /// Same pattern as XStart with YAchseDauerlauf and the text "YStart".
        /// </summary>
        public void YStart(object o)
        {
            try
            {
                byte value = sendOldCommand(YAchseDauerlauf);
                if (value == 0x06)
                {
                    message = new Message(Type.success, "YStart");
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);
        }


        /// <summary>
        /// Same pattern as XStart with XundYAchseDauerlauf and the text "XYStart".
        /// </summary>
        public void XYStart(object o)
        {
            try
            {
                byte value = sendOldCommand(XundYAchseDauerlauf);
                if (value == 0x06)
                {
                    message = new Message(Type.success, "XYStart");
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);
        }

        /// <summary>
        /// Sends command, then polls BIOS_Activ until bit 0x40 of the status is set. time counts
        /// the not-ready polls, each followed by a 1 s sleep. With timeout 10, up to 11 polls are
        /// made, roughly 11 s, before ERROR_EMB_TIMEOUT.
        /// </summary>
        public void waitUntilMoveIsFinished(byte command, int timeout, string ifSuccessfullMessage)
        {
            Message message = null;
            try
            {
                // The reply to command itself is overwritten by the first poll and never examined.
                byte value = sendOldCommand(command);
                int time = 0;
                bool ready = false;
                while ((time <= timeout) && (!ready))
                {
                    value = sendOldCommand(BIOS_Activ);
                    if ((value & 0x40) > 0)
                    {
                        ready = true;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        time++;
                    }
                }
                if (ready == true)
                {
                    message = new Message(Type.success, ifSuccessfullMessage);
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);
        }


        /// <summary>
        /// Sends DauerlaufStop and waits with a limit of 10, reporting "stop" on success.
        /// </summary>
        public void stop(object o)
        {
            waitUntilMoveIsFinished(DauerlaufStop, 10, "stop");
        }

        /// <summary>
        /// Sends TOPACKPOSITION and waits with a limit of 10, reporting "packposition" on success.
        /// </summary>
        public void packposition(object o)
        {
            waitUntilMoveIsFinished(TOPACKPOSITION, 10, "packposition");
        }

        /// <summary>
        /// Sends CALIBRATE and calls Receive(12) into a one-byte buffer. The reply byte is not
        /// examined, so success means only that no exception was raised.
        /// </summary>
        public void calibrate(object o)
        {
            Message message = null;
            try
            {
                Serialpacket packet = new Serialpacket(serialPort);
                packet.command = new byte[] { CALIBRATE };
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive(12);
                message = new Message(Type.success, "calibrate");
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);
        }


        /// <summary>
        /// Polls like waitUntilMoveIsFinished but with a limit of 12, so up to 13 polls. The last
        /// status byte read decides the text: bit 0x20 set gives "XSensorBroken" and clear gives
        /// "XSensor", both as Type.success.
        /// </summary>
        public void testXSensor(object o)
        {
            try
            {
                byte value = sendOldCommand(XSensorTest);
                int time = 0;
                bool ready = false;
                while ((time <= 12) && (!ready))
                {
                    value = sendOldCommand(BIOS_Activ);
                    if ((value & 0x40) > 0)
                    {
                        ready = true;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        time++;
                    }
                }
                if (ready == true)
                {
                    if ((value & 0x20) > 0)
                    {
                        message = new Message(Type.success, "XSensorBroken");
                    }
                    else
                    {
                        message = new Message(Type.success, "XSensor");
                    }
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);
        }





        /// <summary>
        /// Mirror of testXSensor for YSensorTest. It reads bit 0x10 instead of 0x20 and reports
        /// "YSensorBroken" or "YSensor".
        /// </summary>
        public void testYSensor(object o)
        {
            try
            {
                byte value = sendOldCommand(YSensorTest);
                int time = 0;
                bool ready = false;
                while ((time <= 12) && (!ready))
                {
                    value = sendOldCommand(BIOS_Activ);
                    if ((value & 0x40) > 0)
                    {
                        ready = true;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        time++;
                    }
                }
                if (ready == true)
                {
                    if ((value & 0x10) > 0)
                    {
                        message = new Message(Type.success, "YSensorBroken");
                    }
                    else
                    {
                        message = new Message(Type.success, "YSensor");
                    }
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);
        }

        /// <summary>
        /// Maps each parameter code to its reply length: 0x31 to 0x35 give 10, 8, 10, 10 and 14
        /// bytes; 0x36 and 0x37 give 5; 0x38 and 0x39 give 4; 0x41 to 0x43 give 1; 0x44 gives 8;
        /// 0x45 and 0x46 give 16. Any other code leaves len at 0, so recBuffer is empty. Exceptions
        /// propagate to the caller.
        /// </summary>
        public byte[] readEEPROM(byte cmd)
        {
            byte len = 0;
            switch (cmd)
            {
                case 0x31:
                    len = 10;
                    break;
                case 0x32:
                    len = 8;
                    break;
                case 0x33:
                    len = 10;
                    break;
                case 0x34:
                    len = 10;
                    break;
                case 0x35:
                    len = 14;
                    break;
                case 0x36:
                    len = 5;
                    break;
                case 0x37:
                    len = 5;
                    break;
                case 0x38:
                    len = 4;
                    break;
                case 0x39:
                    len = 4;
                    break;
                case 0x41:
                    len = 1;
                    break;
                case 0x42:
                    len = 1;
                    break;
                case 0x43:
                    len = 1;
                    break;
                case 0x44:
                    len = 8;
                    break;
                case 0x45:
                    len = 16;
                    break;
                case 0x46:
                    len = 16;
                    break;
            }

            // The request is GET_EEPROM_PARAMETERS followed by the code. The returned array is the
            // buffer that Receive filled.
            Serialpacket packet = new Serialpacket(serialPort);
            packet.command = new byte[] { GET_EEPROM_PARAMETERS, cmd };
            packet.recBuffer = new byte[len];
            packet.Send();
            packet.Receive(1);
            return packet.recBuffer;
        }

        /// <summary>
        /// Reads parameters 0x31 to 0x39 and 0x41 to 0x43 in that order and joins them after
        /// "readEEPROM|", each field ending with '|'. The first timeout or packet error discards
        /// everything read so far and reports only the error.
        /// </summary>
        public void getInfo(object o)
        {
            try
            {
                string sAnswer = "readEEPROM|";
                byte[] recBuffer = readEEPROM(0x31);  
                // ASCII decoding keeps zero bytes as '\0' characters and turns bytes above 0x7F
                // into '?'.
                string tmp = System.Text.Encoding.ASCII.GetString(recBuffer);
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x32);
                tmp = System.Text.Encoding.ASCII.GetString(recBuffer);
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x33);
                tmp = System.Text.Encoding.ASCII.GetString(recBuffer);
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x34);
                tmp = System.Text.Encoding.ASCII.GetString(recBuffer);
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x35);
                tmp = System.Text.Encoding.ASCII.GetString(recBuffer);
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x36);
                tmp = System.Text.Encoding.ASCII.GetString(recBuffer);
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x37);
                tmp = System.Text.Encoding.ASCII.GetString(recBuffer);
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x38);
                // Combines four bytes big-endian into a count and prints it as count / 60, a
                // colon, and count % 60, without padding. Bytes 00 00 0E 10 make 3600 and give
                // "60:0".
                int seconds = (recBuffer[0] << 24) + (recBuffer[1] << 16) + (recBuffer[2] << 8) + recBuffer[3];
                tmp = (seconds / 60) + ":" + (seconds % 60);
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x39);
                seconds = (recBuffer[0] << 24) + (recBuffer[1] << 16) + (recBuffer[2] << 8) + recBuffer[3];
                tmp = (seconds / 60) + ":" + (seconds % 60);
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x41);
                // A byte with bit 7 set is shown as "-" followed by 0xFF minus the byte, so 0xFE
                // gives "-1" and 0x80 gives "-127". Other bytes print as plain decimals.
                if ((recBuffer[0] & 0x80) > 0)
                {
                    tmp = "-" + (0xff - recBuffer[0]);
                }
                else
                {
                    tmp = "" + recBuffer[0];
                }
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x42);
                if ((recBuffer[0] & 0x80) > 0)
                {
                    tmp = "-" + (0xff - recBuffer[0]);
                }
                else
                {
                    tmp = "" + recBuffer[0];
                }
                sAnswer = sAnswer + tmp + "|";

                recBuffer = readEEPROM(0x43);
                // Parameter 0x43 is one byte, decoded as a single ASCII character.
                tmp = System.Text.Encoding.ASCII.GetString(recBuffer);
                sAnswer = sAnswer + tmp + "|";

                message = new Message(Type.success, sAnswer);
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);
        }

        /// <summary>
        /// Writes parameter 0x35 as 14 ASCII bytes following the 'H' and 0x35 header. A shorter
        /// string is followed by zero bytes, and any characters after the 14th are dropped.
        /// </summary>
        public void writeEAN(object o)
        {
            // o must be a string. A null o makes GetBytes throw ArgumentNullException, which is
            // not caught here.
            string sEAN = (string)o;
            Message message = null;
            try
            {
                Serialpacket packet = new Serialpacket(serialPort);
                packet.command = new byte[16];
                packet.command[0] = WRITE_EEPROM;
                packet.command[1] = 0x35;
                System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
                // Characters outside ASCII each encode as one '?' byte, so the byte count equals
                // the string length.
                byte[] eanBuffer = ascii.GetBytes(sEAN);
                for (int i = 2; i < packet.command.Length && i - 2 < eanBuffer.Length; i++)
                {
                    packet.command[i] = eanBuffer[i - 2];
                }
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive(1);
                // Only an OK byte counts as written; any other reply is reported as
                // ERROR_EMB_TIMEOUT.
                if (packet.recBuffer[0] == OK)
                {
                    message = new Message(Type.success, "writeEAN");
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);
        }

        public void goToCoordinate(object o)
        {
            // o must be a boxed System.Drawing.Point. The frame is SRM_DATA, 'Z', '+', X high, X
            // low, '+', Y high, Y low, checksum. Only the low 16 bits of each coordinate are sent
            // and both sign bytes are always '+'. For example, X = 300 (0x012C) goes out as 0x01,
            // 0x2C.
            Point hoopPosition = (Point)o;
            Message message = null;
            
            try
            {
                Serialpacket packet = new Serialpacket(serialPort);
                packet.command = new byte[] { SRM_DATA, (byte)'Z', (byte)'+',
                    (byte)((hoopPosition.X & 0xFF00) >> 8), (byte)(hoopPosition.X & 0x00FF), (byte)'+',
                    (byte)((hoopPosition.Y & 0xFF00) >> 8), (byte)(hoopPosition.Y & 0x00FF), 0x00};
                // The checksum XORs all eight preceding bytes, unlike the OM01 checksum method,
                // which covers five.
                packet.command[8] = (byte)(packet.command[0] ^ packet.command[1] ^ packet.command[2] ^ packet.command[3]
                    ^ packet.command[4] ^ packet.command[5] ^ packet.command[6] ^ packet.command[7]);
                packet.recBuffer = new byte[] { 0x00 };
                packet.Send();
                packet.Receive(1);
                if (packet.recBuffer[0] == 0x06) // wait for a new Bios on command
                {
                    // waitUntilMoveIsFinished
                    int time = 0;
                    bool ready = false;
                    // Same wait as waitUntilMoveIsFinished with a limit of 10: up to 11 BIOS_Activ
                    // polls, with a 1 s sleep after each that lacks bit 0x40.
                    while ((time <= 10) && (!ready))
                    {
                        byte value = sendOldCommand(BIOS_Activ);
                        if ((value & 0x40) > 0)
                        {
                            ready = true;
                        }
                        else
                        {
                            Thread.Sleep(1000);
                            time++;
                        }
                    }
                    if (ready == true)
                    {
                        message = new Message(Type.success, "goToCoordinate");
                    }
                    else
                    {
                        message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                    }
                }
                else
                {
                    message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
                }
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);
        }



        /// <summary>
        /// Renders the low four bits of number, most significant first, by testing the masks 0x08,
        /// 0x04, 0x02 and 0x01. 0x06 gives "0110", and higher bits are ignored.
        /// </summary>
        private string numericToBinaery(byte number)
        {
            string conv_number = "";
            byte binary_byte = 0x08;
            for (int i = 0; i < 4; i++)
            {
                if ((number & binary_byte) > 0)
                {
                    conv_number = conv_number + "1";
                }
                else
                {
                    conv_number = conv_number + "0";
                }
                binary_byte = (byte)(binary_byte >> 1);
            }

            return conv_number;
        }

        /// <summary>
        /// Delegate types for father.Invoke, which receives the target method and m wrapped in an
        /// object array.
        /// </summary>
        private delegate void FinishCommandHandlerCallback(Message m);  
        private delegate void ErrorCommandHandlerCallback(Message m);  

        /// <summary>
        /// Passes m to the registered GUI's finishCommandHandler through father.Invoke. With no GUI
        /// registered, the result is dropped without notice. The cast relies on registerGUI
        /// accepting only a CommandGuiSync.
        /// </summary>
        public void finishCommandHandler(Message m)
        {
            if (father != null)
            {
                father.Invoke(new FinishCommandHandlerCallback(((CommandGuiSync)father).finishCommandHandler), new object[] { m });
            }
        }

        /// <summary>
        /// Error counterpart of finishCommandHandler, with the same null check and cast.
        /// </summary>
        public void errorCommandHandler(Message m)
        {
            if (father != null)
            {
                father.Invoke(new ErrorCommandHandlerCallback(((CommandGuiSync)father).errorCommandHandler), new object[] { m });
            }
        }





        /// <summary>
        /// Reads the BIOS_Activ status and uses its low four bits as a hoop code. 0 reports
        /// possibly uncalibrated or no hoop, and the odd codes 5 to 15 name hoops. Any other value
        /// is shown in binary, e.g. 6 as "Invalid Hoop, code: 0110". Unless the exchange fails, the
        /// result is a success message starting "FrameCode|".
        /// </summary>
        public void getFrameCode(object o)
        {
            Message message = null;
            try
            {
                byte value = sendOldCommand(BIOS_Activ);
                string code;
                switch (value & 0x0F)
                {
                    case 0x00:
                        code = "Possibly not calibrated OR no hoop!";
                        break;

                    case 0x05:
                        code = "Middle Hoop";
                        break;

                    case 0x07:
                        code = "Mega Hoop Lower";
                        break;

                    case 0x09:
                        code = "Mega Hoop Middle";
                        break;

                    case 0x0B:
                        code = "Mega Hoop Upper";
                        break;

                    case 0x0D:
                        code = "Small Hoop";
                        break;

                    case 0x0F:
                        code = "Oval Hoop";
                        break;

                    default:
                        code = "Invalid Hoop, code: " + numericToBinaery((byte)(value & 0x0F));
                        break;
                }
                message = new Message(Type.success, "FrameCode|" + code);
            }
            catch (TimeoutException)
            {
                message = new Message(Type.error, Notice.ERROR_EMB_TIMEOUT);
            }
            catch (SerialpacketException e)
            {
                message = new Message(Type.error, e.Message);
            }
            sendMessage(message);
        }

    }

}
