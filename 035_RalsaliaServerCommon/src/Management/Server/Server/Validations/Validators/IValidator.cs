/*
 * Defines the bit flags a validator uses to declare which data sets it needs, and the base
 * validator contract that exposes those flags and whether it blocks.
 */
using System;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    /// <summary>
    /// Each member is a distinct bit, so needs combine with OR: for example,
    /// NeedCvdMachineInventory | NeedProfiles is 1 | 8 = 9.
    /// </summary>
    [Flags]
    public enum NeededDataFlags
    {
        NoDataNeeded = 0,
        NeedCvdMachineInventory = 1 << 0,
        NeedDeviceMachineInventory = 1 << 1,
        NeedLayersMachineInventory = 1 << 2,
        NeedProfiles = 1 << 3,
        NeedCertificateBundle = 1 << 4,
        NeedLayersDriverBundle = 1 << 5,
        NeedProfilesPerPnp = 1 << 6,
        NeedCvdDriverBundle = 1 << 7,
    }

    public interface IValidator
    {
        NeededDataFlags DataNeeded { get; }
        bool IsBlocking { get; }
    }
}
