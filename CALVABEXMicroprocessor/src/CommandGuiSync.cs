/*
 * Extends GuiSync with two handlers that each take a Message.
 */
namespace CALVABEX.Microprocessor
{
    using CALVABEX.Messaging;

    public interface CommandGuiSync : GuiSync
    {
        void finishCommandHandler(Message message);
        void errorCommandHandler(Message message);
    }
}
