using System;
using System.Security.Cryptography;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Makes the restore tokens devices get when they authenticate: a random upper half, and the
    /// device's id in the lower half, so a token serves only the device it was made for.
    /// </summary>
    public class RestoreTokenGenerator
    {
        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        public long GenerateToken(ContainerId id)
        {
            var bytes = new byte[4];
            lock (random)
            {
                random.GetBytes(bytes);
            }
            return ((long)(BitConverter.ToUInt32(bytes, 0) & 0x7FFFFFFF) << 32) | (uint)id.Id;
        }
    }
}
