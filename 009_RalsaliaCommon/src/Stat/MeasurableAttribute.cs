using System;

namespace Ralsalia.Common.Stat.Measurable
{
    /// <summary>
    /// Marks a class whose work is counted through StatManager.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MeasurableAttribute : Attribute
    {
    }
}
