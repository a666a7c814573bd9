using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// Names a class or member for the API documentation; the service classes carry it beside
    /// their exclude tags.
    /// </summary>
    public class DocAttribute : Attribute
    {
        public DocAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
