using log4net;

namespace Ralsalia.Common.Logger
{
    /// <summary>
    /// The log context of the current thread (the %property{context} of the log4net layouts):
    /// taken with GetContext on one thread and set with SetContext on the thread that carries on
    /// its work.
    /// </summary>
    public static class Logger
    {
        private const string ContextProperty = "context";

        public static object GetContext()
        {
            return ThreadContext.Properties[ContextProperty];
        }

        public static void SetContext(object context)
        {
            ThreadContext.Properties[ContextProperty] = context;
        }

        public static void ClearContext()
        {
            ThreadContext.Properties.Remove(ContextProperty);
        }
    }
}
