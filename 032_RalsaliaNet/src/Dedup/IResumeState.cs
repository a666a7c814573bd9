using System;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Dedup
{
    /// <summary>
    /// Determines whether some file has data (on its own, or in a chunk store)
    /// and meta (stat) data available locally
    /// </summary>
    public interface IResumeState
    {
        /// <summary>
        /// Gets whether some file has data/meta available
        /// </summary>
        /// <param name="path">The UNC path of the file in question</param>
        /// <returns>Whether it has data/meta available</returns>
        ResumeStateInfo GetState(string path);

        /// <summary>
        /// Gets whether some file has data/meta available
        /// </summary>
        /// <param name="signature">The data signature of the file in question</param>
        /// <returns>Whether it has data/meta available</returns>
        /// <remarks>
        /// This method will look for the signature in the chunk store if not found as a stand alone file
        /// </remarks>
        ResumeStateInfo GetState(Signature signature);
    }

    /// <summary>
    /// Flags combine; a file can have data and metadata, each validated on its own.
    /// </summary>
    [Flags]
    public enum ResumeStateInfo : byte
    {
        None = 0,
        HasData = 0x01,
        HasMetadata = 0x02,
        DataValidated = 0x04,
        MetaValidated = 0x08,
        /// <summary>
        /// Bit that marks the data as virtual.
        /// </summary>
        DataIsVirtual = 0x10
    }
}
