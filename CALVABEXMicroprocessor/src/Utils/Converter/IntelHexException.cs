/*
 * Exception type that only passes a message text to System.Exception.
 */
namespace CALVABEX.Microprocessor.Utils.Converter
{
    public class IntelHexException : System.Exception
    {
        public IntelHexException(string txt) : base(txt)
        {
        }
    }
}
