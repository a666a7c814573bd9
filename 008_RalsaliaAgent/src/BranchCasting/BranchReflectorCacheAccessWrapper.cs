/*
 * Wraps a branch reflector cache so that no exception from it reaches callers. Every member goes
 * through RunSafe. RunSafe logs any failure, hands the exception to the failure callback supplied
 * at construction and returns the type's default value instead.
 */
using System;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    public class BranchReflectorCacheAccessWrapper : IBranchReflectorCache
    {
        private readonly IBranchReflectorCache innerCache;
        private readonly Action<Exception> callbackOnFailureAction;
        private ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorCacheAccessWrapper));

        public bool CacheReady
        {
            get { return RunSafe(() => innerCache.CacheReady); }
        }

        public long MaxSize
        {
            get { return RunSafe(() => innerCache.MaxSize); }
            // A failing setter is reported through the callback and not rethrown.
            set { RunSafe(() => innerCache.MaxSize = value); }
        }


        public BranchReflectorCacheAccessWrapper(IBranchReflectorCache innerCache,
                                                 Action<Exception> callbackOnFailureAction)
        {
            this.innerCache = innerCache;
            this.callbackOnFailureAction = callbackOnFailureAction;
        }

        /// <summary>
        /// On failure callers get default(T): false from IsInCache and CacheReady, 0 from MaxSize,
        /// and null from OpenFileRead and AddFile. The callback runs on the calling thread before
        /// that value is returned.
        /// </summary>
        private T RunSafe<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception e)
            {
                logger.Error("caught exception on cache access", e);
                callbackOnFailureAction(e);
            }
            return default(T);
        }

        /// <summary>
        /// Adapts void calls to the generic overload by returning a dummy 0, so both paths share
        /// the same logging and callback.
        /// </summary>
        private void RunSafe(Action action)
        {
            RunSafe(() =>
                        {
                            action();
                            return 0;
                        });
        }


        public bool IsInCache(Signature signature)
        {
            return RunSafe(() => innerCache.IsInCache(signature));
        }

        public IFileStream OpenFileRead(Signature signature)
        {
            return RunSafe(() => innerCache.OpenFileRead(signature));
        }


        public void RemoveFileFromCache(Signature signature)
        {
            RunSafe(() => innerCache.RemoveFileFromCache(signature));
        }

        public void RequestCacheRebuild(bool requestLightScan)
        {
            RunSafe(() => innerCache.RequestCacheRebuild(requestLightScan));
        }


        public void Load()
        {
            RunSafe(() => innerCache.Load());
        }

        public void Unload()
        {
            RunSafe(() => innerCache.Unload());
        }

        public void Clear()
        {
            RunSafe(() => innerCache.Clear());
        }

        public IBranchReflectorCacheWriter AddFile(string originalPath)
        {
            return RunSafe(() => innerCache.AddFile(originalPath));
        }
    }
}
