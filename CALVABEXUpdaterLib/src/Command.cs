/*
 * Each update or information step derives from this base. A command keeps the text that error
 * messages quote, and its execute returns the bytes the executor should translate and show; an
 * empty result means nothing to show.
 */
using System.IO.Ports;

using CALVABEX.UpdaterLib.Exceptions;
using CALVABEX.UpdaterLib.Communication;


namespace CALVABEX.UpdaterLib
{
    public abstract class Command
    {
        string commandDescription;
        /// <summary>
        /// Shared by every command; when true, communication commands and the checksum builders
        /// print their traffic to the console.
        /// </summary>
        static bool debug = false;

        public Command(string commandDescription) 
        {
            this.commandDescription = commandDescription;
        }

        public string Description 
        {
            get { return this.commandDescription; }
        }

        public static bool Debug 
        {
            get { return Command.debug; }
            set { Command.debug = value; } 
        }

        public abstract byte[] execute();
    }
}
