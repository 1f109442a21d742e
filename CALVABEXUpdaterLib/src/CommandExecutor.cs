/*
 * Runs the command list that CommandFactory builds for the selected device, and reports progress,
 * messages, received information and the final result to an IUpdaterGUI. Every call to the GUI
 * goes through updaterGui.Invoke with a delegate made once in the constructor, so the GUI decides
 * on which thread its methods run. CommandFactory.selectMCU must have picked a device before
 * update or information is called, because both read the factory's static instance. A run stops at
 * the first exception thrown by a command. finishHandler is then called once with false, or once
 * with true after the last command.
 */
using System;

using CALVABEX.UpdaterLib.Exceptions;
using CALVABEX.UpdaterLib.Communication;

namespace CALVABEX.UpdaterLib
{
    public class CommandExecutor
    {
        IUpdaterGUI updaterGui;
        WriteMessageDelegate writeDelegate;
        SetProgressBarDelegate setDelegate;
        FinishHandlerDelegate finishHandlerDelegate;
        InformationReceivedDelegate informationDelegate;

        public CommandExecutor(IUpdaterGUI updaterGui)
        {
            this.updaterGui = updaterGui;

            // The four delegates are bound once to the GUI's own methods and are reused for every
            // Invoke during the run.
            this.setDelegate = new SetProgressBarDelegate(updaterGui.setProgressbar);
            this.writeDelegate = new WriteMessageDelegate(updaterGui.writeMessage);
            this.finishHandlerDelegate = new FinishHandlerDelegate(updaterGui.finishHandler);
            this.informationDelegate = new InformationReceivedDelegate(updaterGui.informationReceived);
        }

        /// <summary>
        /// The state argument is not used; update and information differ only in the command list
        /// they ask the factory for.
        /// </summary>
        public void update(Object state)
        {
            this.writeMessage("generate commands for update", "");
            this.extract(CommandFactory.getUpdateCommands());
        }

        public void information(Object state)
        {
            this.writeMessage("generate commands for information", "");
            this.extract(CommandFactory.getInformationCommands());
        }
        
        private delegate void SetProgressBarDelegate(int percent);
        void setProgressBar(int percent)
        {
            // The argument goes in an object array because Invoke takes the delegate and its
            // arguments separately.
            this.updaterGui.Invoke(setDelegate, new object[] { percent });
        }

        private delegate void WriteMessageDelegate(string userMessage, string expertMessage);
        void writeMessage(String userMessage, String expertMessage)
        {
            this.updaterGui.Invoke(this.writeDelegate, new object[] { userMessage, expertMessage });
        }

        private delegate void FinishHandlerDelegate(bool successful, String message);
        void finishHandler(bool successful, String message)
        {
            this.updaterGui.Invoke(this.finishHandlerDelegate, new object[] { successful, message });
        }

        private delegate void InformationReceivedDelegate(String[] information);
        /// <summary>
        /// The request travels with the reply so that the device factory can tell which question
        /// the bytes answer before turning them into display strings.
        /// </summary>
        void informationReceived(byte[] request, byte[] information)
        {
            String[] translatedInformation = CommandFactory.translateInformation(request, information);
            this.updaterGui.Invoke(this.informationDelegate, new object[] { translatedInformation });
        }
        /// <summary>
        /// Runs the commands strictly in order. Each catch block reports the failure, calls
        /// finishHandler(false, ...) and returns, so later commands never run after a failure.
        /// </summary>
        void extract(Command []commands)
        {
            this.writeMessage("Start update process", commands.Length.ToString() + " commands");
            // Progress per command: with 4 commands this is 25.0, and the bar is set to 0, 25, 50
            // and 75 before each one. With an empty array the division gives infinity, but the
            // loop does not run, and success is reported with "0 commands".
            double progressbarSteps = 100.0 / commands.Length;
            for (int i = 0; i < commands.Length; i++)
            {
                // The cast truncates: with 3 commands the bar goes 0, 33, 66.
                setProgressBar((int)(i * progressbarSteps));
                try
                {
                    byte[] response = commands[i].execute();
                    // Only a non-empty reply is passed on as information; every command here that
                    // only checks an acknowledgement returns an empty array.
                    if (response.Length > 0)
                    {
                        // A command that sends nothing of its own is reported with the single
                        // request byte 0.
                        byte[] request = new byte[] { 0 };
                        if (commands[i] is CommunicationCommand)
                        {
                            request = ((CommunicationCommand)commands[i]).SendData;
                        }
                        this.informationReceived(request, response);
                    }
                }
                catch (CommandTimeoutException e)
                {
                    // The user text names the failing step through the description stored in the
                    // exception.
                    String userMessage = "";
                    userMessage = userMessage + "A timeout occurred while " + e.CommandDescription;
                    userMessage = userMessage + ". Is the device connected?";
                    String expertMessage = "";
                    // {0:X2} prints the command byte as two hex digits, e.g. 0x4A gives "4A";
                    // BitConverter.ToString gives the frame as "4A-01-FF".
                    expertMessage = expertMessage + "Sendcommand: " + String.Format("{0:X2}", e.Command) + "\n";
                    expertMessage = expertMessage + "Send data: " + BitConverter.ToString(e.SendData);
                    this.writeMessage(userMessage, expertMessage);
                    this.finishHandler(false, "device does not answer");
                    return; // abort execution
                }
                catch (CommandErrorReceivedException e)
                {
                    String userMessage = "";
                    userMessage = userMessage + "the device sent back an error while " + e.CommandDescription;
                    String expertMessage = "";
                    expertMessage = expertMessage + "Sendcommand: " + String.Format("{0:X2}", e.Command) + "\n";
                    expertMessage = expertMessage + "Send data: " + BitConverter.ToString(e.SendData) + "\n";
                    expertMessage = expertMessage + "Error code: " + String.Format("{0:X2}", e.ErrorCode) + "\n";
                    // The device-specific factory turns the error code sent after the error marker
                    // into a readable text.
                    expertMessage = expertMessage + "Error message: " + CommandFactory.getErrorString(e.ErrorCode);
                    this.writeMessage(userMessage, expertMessage);
                    this.finishHandler(false, "device sent back an error\n" + expertMessage);
                    return; // abort execution
                }
                catch (CommandUnexpectedResponseException e)
                {
                    String userMessage = "";
                    userMessage = userMessage + "the device sent back an unexpeced response while " + e.CommandDescription;
                    userMessage = userMessage + ". have you chosen the correct device?";
                    String expertMessage = "";
                    expertMessage = expertMessage + "Sendcommand: " + String.Format("{0:X2}", e.Command) + "\n";
                    expertMessage = expertMessage + "Send data: " + BitConverter.ToString(e.SendData) + "\n";
                    expertMessage = expertMessage + "received byte: " + String.Format("{0:X2}", e.ReceivedByte) + "\n";
                    // The unexpected byte is also looked up as an error code and shown as a
                    // possible cause.
                    expertMessage = expertMessage + "possible error: " + CommandFactory.getErrorString(e.ReceivedByte);
                    this.writeMessage(userMessage, expertMessage);
                    this.finishHandler(false, "device sent back unexpected answer");
                    return; // abort execution
                }
                catch (CommandException e)
                {
                    // This catches CommandException itself and any subclass not caught above, such
                    // as the checksum mismatch from ChecksumTesterCommand; its own message leads
                    // the expert text.
                    String userMessage = "";
                    userMessage = userMessage + "an error occurred while " + e.CommandDescription;
                    String expertMessage = "";
                    expertMessage = expertMessage + e.Message + "\n";
                    expertMessage = expertMessage + "Sendcommand: " + String.Format("{0:X2}", e.Command) + "\n";
                    expertMessage = expertMessage + "Send data: " + BitConverter.ToString(e.SendData);
                    this.writeMessage(userMessage, expertMessage);
                    this.finishHandler(false, userMessage);
                    return; // abort execution
                }
                catch (Exception e)
                {
                    // Any other exception, from a command that does not wrap its errors, is
                    // reported through the description of the command at index i.
                    String userMessage = "";
                    userMessage = userMessage + "Error occurred while the updater was " + commands[i].Description + "\n";
                    String expertMessage = "";
                    expertMessage = expertMessage + e.GetType().ToString() + "\n";
                    expertMessage = expertMessage + e.Message;
                    this.writeMessage(userMessage, expertMessage);
                    this.finishHandler(false, userMessage);
                    return; // abort execution
                }
            }
            // Reached only when every command returned without throwing.
            this.writeMessage("Update process successful", commands.Length.ToString() + " commands");
            this.finishHandler(true, "update finished sucessfully");
        }
    }
}
