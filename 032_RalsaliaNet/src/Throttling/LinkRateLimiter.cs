namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// A link limiter made of one limiter for each direction; disposing it disposes both.
    /// </summary>
    public class LinkRateLimiter : ILinkRateLimiter
    {
        public LinkRateLimiter(IRateLimiter incoming, IRateLimiter outgoing)
        {
            In = incoming;
            Out = outgoing;
        }

        public IRateLimiter In { get; private set; }

        public IRateLimiter Out { get; private set; }

        public void Dispose()
        {
            In.Dispose();
            Out.Dispose();
        }
    }
}
