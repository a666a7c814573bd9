using System;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// Marks a member that is public only so tests can reach it.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PublicForTestPurposesAttribute : Attribute
    {
    }
}
