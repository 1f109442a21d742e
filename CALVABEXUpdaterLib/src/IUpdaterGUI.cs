#region Using Directives

using System.ComponentModel;

#endregion

namespace CALVABEX.UpdaterLib
{
    /// <summary>
    /// Needed interface for updater
    /// </summary>
    public interface IUpdaterGUI : ISynchronizeInvoke
    {

        /// <summary>
        /// To show progress
        /// </summary>
        /// <param name="percent"></param>
        void setProgressbar(int percent);

        /// <summary>
        /// To show information on the gui
        /// </summary>
        /// <param name="userMessage">A message without technical information for the user</param>
        /// <param name="expertMessage">Additional information for technicans</param>
        void writeMessage(string userMessage, string expertMessage);

        /// <summary>
        /// To signaling the finish
        /// </summary>
        /// <param name="successful"></param>
        /// <param name="message"></param>
        void finishHandler(bool successful, string message);

        /// <summary>
        /// For information messages
        /// </summary>
        /// <param name="information">{firmwarereleaseversion, iButtonNumber, vcversion, vcecodenumber}</param>
        void informationReceived(string[] information);

    }
}
