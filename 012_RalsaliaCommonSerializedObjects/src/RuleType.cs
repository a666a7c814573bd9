/*
 * Lists rule kinds None, Single, Few and Any, valued 0 to 3.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    public enum RuleType
    {
        None = 0,
        Single = 1,
        Few = 2,
        Any = 3,
    }
}
