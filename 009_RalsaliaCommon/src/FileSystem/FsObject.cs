/*
 * Bundles a file request's payload with the delegate that receives its results. FileObject takes
 * the logger context current at construction, and each OnComplete restores that context through
 * SetContext before calling the delegate, so completion logging uses the creator's context.
 * WriteFileObject carries data keyed by FileProperties and receives per-file success flags.
 * ReadFileObject carries properties to read and receives bytes keyed by properties.
 * ExistFileObject carries properties to check and receives per-file flags.
 */
using System.Collections.Generic;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common.FileSystem
{
    public abstract class FileObject<TData>
    {
        public readonly TData data;
        /// <summary>
        /// A field initializer, so the context is taken when the object is built, on the
        /// constructing thread.
        /// </summary>
        private readonly object context = Logger.Logger.GetContext();

        protected FileObject(TData data)
        {
            this.data = data;
        }

        protected void SetContext()
        {
            Logger.Logger.SetContext(context);
        }
    }

    public class WriteFileObject : FileObject<IDictionary<FileProperties, byte[]>>
    {
        private readonly OnWriteActionComplete onComplete;

        public WriteFileObject(IDictionary<FileProperties, byte[]> data, OnWriteActionComplete onComplete) : base(data)
        {
            this.onComplete = onComplete;
        }

        public void OnComplete(IDictionary<FileProperties, bool> results)
        {
            // The context is restored before the delegate runs so anything it logs goes under the
            // captured context.
            SetContext();
            onComplete(results);
        }
    }

    public class ReadFileObject : FileObject<IList<FileProperties>>
    {
        private readonly OnReadActionComplete onComplete;

        public ReadFileObject(IList<FileProperties> fileProperties, OnReadActionComplete onComplete) : base(fileProperties)
        {
            this.onComplete = onComplete;
        }

        public void OnComplete(IDictionary<FileProperties, byte[]> results)
        {
            SetContext();
            onComplete(results);
        }
    }

    public class ExistFileObject : FileObject<IList<FileProperties>>
    {
        private readonly OnExistsActionComplete onComplete;

        public ExistFileObject(IList<FileProperties> fileProperties, OnExistsActionComplete onComplete) : base(fileProperties)
        {
            this.onComplete = onComplete;
        }

        public void OnComplete(IDictionary<FileProperties, bool> results)
        {
            SetContext();
            onComplete(results);
        }
    }
}
