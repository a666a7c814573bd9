/*
 * Holds the build and revision protocol versions, 21 and 3, while a parallel test class gives 100
 * and 211.
 */
using System.Net.Sockets;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
    public static class ProtocolVersionConsts
    {
        /// <summary>
        /// These are const, so C# copies the values into referencing assemblies at compile time;
        /// those assemblies must be rebuilt to see a change.
        /// </summary>
        public const int BuildProtocolVersion = 21;
        public const int RevisionProtocolVersion = 3;
    }
    public static class ProtocolVersionConstsTest
    {
        public const int BuildProtocolVersion = 100;
        public const int RevisionProtocolVersion = 211;
    }
}
