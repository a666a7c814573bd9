using System;
using Newtonsoft.Json;
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Web.Management.Models.Rvm
{
    /// <summary>
    /// The REST API's JSON view of an RVM object: a subclass shows the members of the wrapped
    /// object that the API names. Made without an object (as JSON is read), it wraps a new one.
    /// </summary>
    public abstract class BaseRvmWrapper<T> where T : RvmObject
    {
        protected T wrapped;

        protected BaseRvmWrapper()
        {
            wrapped = Activator.CreateInstance<T>();
        }

        protected BaseRvmWrapper(T wrapped)
        {
            this.wrapped = wrapped;
        }

        [JsonIgnore]
        public T WrappedObject
        {
            get { return wrapped; }
        }

        protected static Guid FromFusionGuid(FusionGuid id)
        {
            return id == null ? Guid.Empty : id.Guid;
        }
    }
}
