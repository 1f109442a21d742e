/*
 * Exception thrown by SRecord parsing and writing, carrying only a message.
 */
namespace CALVABEX.Microprocessor.Utils.Converter {
    public class SRecordException : System.Exception {
        public SRecordException(string txt) : base(txt) {
        }
    }
}
