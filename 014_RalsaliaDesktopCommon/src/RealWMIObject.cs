using System.Collections.Generic;
using System.Management;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// IWMIObject over a ManagementBaseObject; disposing the wrapper disposes the wrapped object.
    /// </summary>
    public class RealWMIObject : IWMIObject
    {
        private readonly ManagementBaseObject inner;

        public RealWMIObject(ManagementBaseObject inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// Runs the query in the given scope and wraps every instance it returns; the caller
        /// disposes each one.
        /// </summary>
        public static ICollection<IWMIObject> ExecuteWMIQuery(ManagementScope scope, string queryString)
        {
            var result = new List<IWMIObject>();
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
            using (var instances = searcher.Get())
            {
                foreach (ManagementBaseObject instance in instances)
                {
                    result.Add(new RealWMIObject(instance));
                }
            }
            return result;
        }

        public object GetPropertyValue(string key)
        {
            return inner.GetPropertyValue(key);
        }

        public void SetPropertyValue(string key, object value)
        {
            inner.SetPropertyValue(key, value);
        }

        public ManagementBaseObject GetInner()
        {
            return inner;
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }
}
