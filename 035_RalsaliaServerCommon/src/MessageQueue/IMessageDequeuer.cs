
/*
 * Reads the next queued message without removing it; deletion is a separate call by id.
 */
namespace Ralsalia.Server.Common.MessageQueue
{
    public interface IMessageDequeuer
    {
        Message Peek();
        void DeleteMessage(long id);
    }
}
