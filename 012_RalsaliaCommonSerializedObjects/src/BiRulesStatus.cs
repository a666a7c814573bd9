/*
 * Lists rule-set states with explicit values, from Default at 0 to Pending at 3.
 */
using System;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    public enum BiRulesStatus
    {
        Default = 0,
        Draft = 1,
        Obsolete = 2,
        Pending = 3
    }
}
