/*
 * IGuidCalculator that ignores its programs and always returns Guid.Empty.
 */
namespace Ralsalia.Common.SerializedObjects
{
    using System;

    public class EmptyGuidCalculator : IGuidCalculator
    {
        public Guid CalculateGuid(AddRemoveProgram[] source)
        {
            return Guid.Empty;
        }
    }
}
