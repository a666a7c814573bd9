using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Tests.Tools.DiffFileAnalayzer
{
    /// <summary>
    /// Base interface for obtaining diff file header and time span of its debug chunks from CVD.
    /// </summary>
    public interface IReadFileFromCvd
    {
        /// <summary>
        /// Each entry is one diff file header, held as a bit array.
        /// </summary>
        List<BitArray> GetDiffFileHeaderList();

        /// <summary>
        /// Time span per debug chunk read from the CVD.
        /// </summary>
        List<TimeSpan> GetTimeSpansList();

        /// <summary>
        /// File sizes in the same order as the headers.
        /// </summary>
        long[] GetFileSizes();
    }
}
