/*
 * An exception that keeps the CommunicationPort it concerns, stored once by the constructor and
 * exposed read-only through Mode.
 */
using System;
#region Using Directives


#endregion

namespace CALVABEX.UpdaterLib.Communication
{
    class CommunicationException : Exception
    {

        CommunicationPort mode;

        public CommunicationException(string message, CommunicationPort mode)
            : base(message)
        {
            this.mode = mode;
        }

        public CommunicationPort Mode
        {
            get
            {
                return this.mode;
            }
        }
    }
}
