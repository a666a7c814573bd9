/*
 * Exception for branch reflector cache failures; the IOException constructor reuses the inner
 * exception's message and also records the drive letter involved.
 */
using System;
using System.IO;

namespace Ralsalia.Agent.BranchCasting {
    public class BranchReflectorCacheException : Exception {
        public BranchReflectorCacheException(string message)
            : base(message) {
        }

        public BranchReflectorCacheException(IOException innerException, string driveLetter)
            : base(innerException.Message, innerException) {
            DriveLetter = driveLetter;
        }

        public string DriveLetter { get; set; }
    }
}
