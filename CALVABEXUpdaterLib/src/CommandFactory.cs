/*
 * A static front over one device-specific factory, which is held in a static field. selectMCU must
 * succeed first; it picks the subclass by name and gives it the firmware bytes and the port. The
 * static methods then forward update, information, error-text and translation requests to that
 * instance, so every caller shares the same selection.
 */
using System;

using CALVABEX.UpdaterLib.MCU;
using CALVABEX.UpdaterLib.Commands;
using CALVABEX.UpdaterLib.Communication;

namespace CALVABEX.UpdaterLib
{
    public abstract class CommandFactory
    {
        /// <summary>
        /// Stays null until selectMCU matches a name; a later successful call replaces it for all
        /// later runs.
        /// </summary>
        static CommandFactory instance;

        public static Command []getUpdateCommands()
        {
            return CommandFactory.instance.getMCUUpdateCommands();
        }

        public static Command[] getInformationCommands()
        {
            return CommandFactory.instance.getMCUInformationCommands();
        }

        public static string getErrorString( byte errorcode)
        {
            return CommandFactory.instance.getMCUErrorString(errorcode);
        }

        public abstract Command[] getMCUUpdateCommands();
        public abstract Command[] getMCUInformationCommands();
        public abstract String getMCUErrorString(byte errorcode);
        public abstract String []translateMCUInformation(byte []request, byte[] information);

        public static String []getMCUList()
        {
            // These strings match the case labels in selectMCU exactly, so any name offered from
            // this list can be selected.
            String[] result = { "EmbroideryModuleNG", "LunaBasic", "Bsr" };
            return result;
        }

        public static String []translateInformation( byte []request, byte[] information)
        {
            return CommandFactory.instance.translateMCUInformation(request, information);
        }

        /// <summary>
        /// The match is exact and case-sensitive. For an unknown name it returns false and leaves
        /// any earlier selection in place.
        /// </summary>
        public static Boolean selectMCU(String mcuName, byte [] firmwareData, CommunicationPort communicationPort)
        {
            switch (mcuName)
            {
                case "EmbroideryModuleNG" :
                    CommandFactory.instance = new EmbroyderyModuleNG(firmwareData, communicationPort);
                    return true;
                case "LunaBasic":
                    CommandFactory.instance = new LunaBasic(firmwareData, communicationPort);
                    return true;
                case "Bsr":
                    CommandFactory.instance = new Bsr(firmwareData, communicationPort);
                    return true;
                default :
                    return false;

            }
        }
    }
}
