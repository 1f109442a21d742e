/*
 * Holds a shared static array of five device identifier strings.
 */
namespace CALVABEX.Microprocessor
{
    public class Device
    {
        public static string[] List = { "aurora435450", "aurora430440", "CALVABEX5Series" , "bsrfoot", "emb" };

        public Device()
        {

        }
    }
}
