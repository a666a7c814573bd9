using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// Tells which flow a regulator method gives the validator list of.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class FlowEnumerationAttribute : Attribute
    {
        public FlowEnumerationAttribute(FlowEnumeration flow)
        {
            Flow = flow;
        }

        public FlowEnumeration Flow { get; private set; }
    }
}
