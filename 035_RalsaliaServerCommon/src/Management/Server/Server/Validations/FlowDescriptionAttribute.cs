using System;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// Names the operation whose validator list a regulator method gives.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class FlowDescriptionAttribute : Attribute
    {
        public FlowDescriptionAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; private set; }
    }
}
