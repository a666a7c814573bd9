/*
 * Maps the three BiRulesStatus values, cast to int, to labels from ManagementStrings, filling them
 * in the constructor.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// A display string enum represents for each Enum value it's DisplayString.
    /// </summary>
    [Serializable]
    public class BiRulesStatusStringEnum : DisplayEnum<int>
    {
        public BiRulesStatusStringEnum()
        {
            Add((int)BiRulesStatus.Default, ManagementStrings.Default());
            Add((int)BiRulesStatus.Draft, ManagementStrings.Draft());
            Add((int)BiRulesStatus.Obsolete, ManagementStrings.Obsolete());

            // Construction throws ArgumentException when the count of BiRulesStatus members
            // differs from Values.Count. Only the counts are compared, not which values were
            // added.
            if (Enum.GetValues(typeof(BiRulesStatus)).Length != Values.Count)
                throw new ArgumentException("One of BiRulesStatus enum name was not assigned");
        }
    }
}
