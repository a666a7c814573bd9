using System.Threading;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Identifies one sent message until the channel reports that its send completed. Tokens
    /// compare by reference; the id only serves logging.
    /// </summary>
    public sealed class Token
    {
        private static long lastId;

        public Token(long messageId)
        {
            Id = Interlocked.Increment(ref lastId);
            MessageId = messageId;
        }

        public long Id { get; private set; }

        public long MessageId { get; private set; }

        public override string ToString()
        {
            return string.Format("[token={0}, message={1}]", Id, MessageId);
        }
    }
}
