/*
 * Holds fixed user-facing message texts for update results and failures, grouped into sewing
 * machine, BSR foot and emb sets. Every member is a string constant, so its value is compiled into
 * each place that reads it, and changing a text means rebuilding the code that uses it. Several
 * constants share identical wording, so callers cannot tell some failures apart by message text
 * alone.
 */
namespace CALVABEX.Microprocessor
{
    public class Notice
    {
        /// <summary>
        /// Sewing machine set: one success text, then errors that each name the step that failed
        /// and end with the same advice to restart the machine.
        /// </summary>
        public const string MESSAGE_SEWINGMACHINE_SUCCESSFULUPDATE = "Sewing machine successfully updated!";
        public const string ERROR_SEWINGMACHINE_RESTART = "Please restart sewing machine and try again.";
        /// <summary>
        /// Same text as ERROR_SEWINGMACHINE_SETNEWBAUDRATE, and ERROR_SEWINGMACHINE_TESTBAUDRATE
        /// matches ERROR_SEWINGMACHINE_TESTNEWBAUDRATE word for word.
        /// </summary>
        public const string ERROR_SEWINGMACHINE_INITBAUDRATE = "Could not set new baudrate. Please restart sewing machine and try again.";
        public const string ERROR_SEWINGMACHINE_TESTBAUDRATE = "Could not test new baudrate. Please restart sewing machine and try again.";
        public const string ERROR_SEWINGMACHINE_DOWNLOADMINIKERNEL = "Could not download minikernel. Please restart sewing machine and try again.";
        public const string ERROR_SEWINGMACHINE_SELECTDEVICE = "Could not select device. Please restart sewing machine and try again.";
        public const string ERROR_SEWINGMACHINE_SELECTCLOCKMODE = "Could not select clockmode. Please restart sewing machine and try again.";
        public const string ERROR_SEWINGMACHINE_SETNEWBAUDRATE = "Could not set new baudrate. Please restart sewing machine and try again.";
        public const string ERROR_SEWINGMACHINE_TESTNEWBAUDRATE = "Could not test new baudrate. Please restart sewing machine and try again.";
        public const string ERROR_SEWINGMACHINE_DOWNLOADMAINKERNEL = "Could not download mainkernel. Please restart sewing machine and try again.";
        public const string ERROR_SEWINGMACHINE_DOWNLOADWRITEFUNCTION = "Could not download writefunction. Please restart sewing machine and try again.";
        public const string ERROR_SEWINGMACHINE_PROGRAMFLASH = "Could not program flash. Please restart sewing machine and try again.";
        public const string ERROR_SEWINGMACHINE_RETRIEVEINFOS = "Could not retrieve infos. Please restart sewing machine and try again.";
        /// <summary>
        /// Identical wording to ERROR_BSR_TIMEOUT and ERROR_EMB_TIMEOUT, so a timeout message alone
        /// does not show which device failed.
        /// </summary>
        public const string ERROR_SEWINGMACHINE_TIMEOUT = "Timeout error! Please check cable, connection and machine mode then try again.";

        /// <summary>
        /// BSR foot set: a success text, a hint about transparent mode and a timeout text.
        /// </summary>
        public const string MESSAGE_BSR_SUCCESSFULUPDATE = "BSR foot successfully updated!";
        public const string ERROR_BSR_ISINTRANSPARENTMODE = "Please restart the sewing machine, because the sewing machine is probably in the transparent mode!";
        public const string ERROR_BSR_TIMEOUT = "Timeout error! Please check cable, connection and machine mode then try again.";
        
        /// <summary>
        /// Emb set: several texts end with a trailing space, unlike the other sets, so text
        /// appended after them stays separated by a space.
        /// </summary>
        public const string ERROR_EMB_ENTRYCOMMAND = "Could not connect! Please check the connection and try again. ";
        public const string ERROR_EMB_FIRMWARENOTSUPPORTED = "Firmwareversion not supported. ";
        public const string ERROR_EMB_SETNEWBAUDRATE = "Could not set new baudrate. ";
        public const string ERROR_EMB_ADDRESSNOTWRITEABLE = "Address not writeable. ";
        public const string ERROR_EMB_SENDEOFCOMMAND = "Could not send eofcommand. ";
        /// <summary>
        /// Bad answer, bad checksum and timeout all end with the same cable and machine mode
        /// advice.
        /// </summary>
        public const string ERROR_EMB_BADANSWER = "Bad answer! Please check cable, connection and machine mode then try again.";
        public const string ERROR_EMB_BADCHECKSUM = "Checksum error! Please check cable, connection and machine mode then try again.";
        public const string ERROR_EMB_NEEDLEDOWN = "Needle position is down! Please place needle position up. ";
        public const string ERROR_EMB_TIMEOUT = "Timeout error! Please check cable, connection and machine mode then try again."; 
    }
}
