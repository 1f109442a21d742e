namespace CALVABEX.SerialCommunication
{
    /// <summary>
    /// Thrown for every port failure other than a timeout; carries only the port's message.
    /// </summary>
    public class SerialpacketException : System.Exception
    {
        public SerialpacketException(string txt) : base(txt)
        {
        }
    }
}
