/*
 * Runs callbacks on the .NET thread pool by wrapping each one in a small object whose Run method
 * fits the pool's callback signature. QueueWorkItem and its generic overload read the logger
 * context on the queuing thread. They install it on the pool thread only while the callback runs,
 * then restore whatever that thread had before. QueueAnonymousWorkItem skips the context, so its
 * callback sees the pool thread's own context. In every wrapper, a callback exception is rethrown
 * if ExceptionUtils calls it fatal; otherwise it is logged and dropped, so the caller never sees
 * the failure.
 */
namespace Ralsalia.Common
{
    using System;
    using System.Threading;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.Logger;

    public class AsyncThreading : IThreadUtils
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AsyncThreading));

        #region IThreadUtils Members

        public void QueueWorkItem(Action callback)
        {
            // The context is read here, on the caller's thread, before queuing; reading it inside
            // the work item would pick up the pool thread's context instead.
            WorkItem item = new WorkItem(Logger.Logger.GetContext(), callback);
            ThreadPool.QueueUserWorkItem(item.Run);
        }

        public void QueueAnonymousWorkItem(Action callback)
        {
            AnonymousWorkItem item = new AnonymousWorkItem(callback);
            ThreadPool.QueueUserWorkItem(item.Run);
        }

        public void QueueWorkItem<T>(Action<T> callback, T param)
        {
            // The argument travels inside the work item rather than through the pool's state
            // object, so it keeps its static type T and needs no cast.
            ParamaterizedWorkItem<T> item = new ParamaterizedWorkItem<T>(Logger.Logger.GetContext(), callback, param);
            ThreadPool.QueueUserWorkItem(item.Run);
        }

        #endregion

        private class AnonymousWorkItem
        {
            private readonly Action callback;

            public AnonymousWorkItem(Action callback)
            {
                this.callback = callback;
            }

            /// <summary>
            /// Virtual so WorkItem can wrap the same exception handling with context switching; the
            /// pool's state argument is ignored.
            /// </summary>
            public virtual void Run(object param)
            {
                try
                {
                    this.callback();
                }
                catch (Exception ex)
                {
                    // Only fatal exceptions leave this method; every other exception ends here
                    // after being logged.
                    if (ExceptionUtils.IsExceptionFatal(ex))
                        throw;

                    logger.Error("Unexpected exception at WorkItem callback.", ex);
                }
            }
        }
        private sealed class WorkItem : AnonymousWorkItem
        {
            private readonly object context;

            public WorkItem(object context, Action callback)
                : base(callback)
            {
                this.context = context;
            }

            public override void Run(object param)
            {
                // The thread's current context is saved so the finally block can put it back even
                // when base.Run rethrows a fatal exception; otherwise a reused pool thread would
                // keep this item's context.
                object priorContext = Logger.Logger.GetContext();
                Logger.Logger.SetContext(context);
                try
                {
                    base.Run(param);

                }
                finally
                {
                    Logger.Logger.SetContext(priorContext);
                }
            }
        }

        /// <summary>
        /// Cannot derive from AnonymousWorkItem because its callback takes an argument, so it
        /// repeats the same context-swap and exception handling inline.
        /// </summary>
        private sealed class ParamaterizedWorkItem<T>
        {
            private readonly object context;

            private readonly Action<T> callback;

            private readonly T param;

            public ParamaterizedWorkItem(object context, Action<T> callback, T param)
            {
                this.context = context;
                this.callback = callback;
                this.param = param;
            }

            /// <summary>
            /// The parameter is the pool's state object, which is null with the single-argument
            /// QueueUserWorkItem overload used above; the real argument is the stored field.
            /// </summary>
            public void Run(object fakeParam)
            {
                object priorContext = Logger.Logger.GetContext();
                Logger.Logger.SetContext(context);
                try
                {
                    try
                    {
                        this.callback(this.param);
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionUtils.IsExceptionFatal(ex))
                            throw;

                        logger.Error("Unexpected exception at WorkItem callback.", ex);
                    }
                }
                finally
                {
                    Logger.Logger.SetContext(priorContext);
                }
            }
        }

    }
}
