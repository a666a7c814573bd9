using System;

namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// Held while inside a section entered through ISectionEntranceManager; disposing it leaves the
    /// section.
    /// </summary>
    public interface ISectionEntranceHandle : IDisposable
    {
    }
}
