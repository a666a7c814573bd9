using System;

namespace Ralsalia.Management.ClientLogic.Controllers
{
    /// <summary>
    /// Names the domain type whose objects a list view shows.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ViewRepresentationAttribute : Attribute
    {
        public ViewRepresentationAttribute(Type representedType)
        {
            RepresentedType = representedType;
        }

        public Type RepresentedType { get; private set; }
    }
}
