/*
 * Derives one Guid from an array of AddRemoveProgram entries; each implementation defines the
 * calculation.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    public interface IGuidCalculator
    {
        Guid CalculateGuid(AddRemoveProgram[] source);
    }
}
