/*
 * Progress and result callbacks for a GUI; ISynchronizeInvoke lets callers marshal onto its
 * thread.
 */
namespace CALVABEX.Microprocessor
{
    using System.ComponentModel;
    using CALVABEX.Messaging;

    public interface GuiSync : ISynchronizeInvoke
    {
        void setProgressbar(int percent);
        void errorHandler(Message m);
        void finishHandler(Message m);
    }
}
