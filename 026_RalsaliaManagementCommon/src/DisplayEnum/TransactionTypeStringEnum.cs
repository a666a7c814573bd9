/*
 * Maps every TransactionType member, cast to int, to its ManagementStrings label and checks at
 * construction that none was missed. Several labels read differently from the member names; for
 * instance, SteadyState shows the upload-incremental-changes text and DayZero shows the
 * centralize-endpoint text.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    [Serializable]
    public class TransactionTypeStringEnum : DisplayEnum<int>
    {
        public TransactionTypeStringEnum()
        {
            // Base image wording becomes layer wording here too, as in UpdateBaseImage and in the
            // verification and caching entries.
            Add((int) TransactionType.UpdateBaseImage,
                ManagementStrings.UpdateBaseLayer());
            Add((int) TransactionType.RestorePrefetch, ManagementStrings.RestorePrefetch());
            Add((int) TransactionType.RestoreStreaming, ManagementStrings.RestoreStreaming());
            Add((int) TransactionType.SteadyState,
                ManagementStrings.UploadIncrementalChanges());
            Add((int) TransactionType.DayZero, ManagementStrings.CentralizeEndpoint());
            Add((int) TransactionType.Internal, ManagementStrings.Internal());
            Add((int)TransactionType.FileLevelRestore, ManagementStrings.FileLevelRestore());
            Add((int)TransactionType.BaseImageVerification, ManagementStrings.LayerVerification());
            Add((int)TransactionType.BaseImageCaching, ManagementStrings.LayerCaching());
            Add((int)TransactionType.BranchReflector, ManagementStrings.BranchReflector());
            Add((int)TransactionType.DriversAndTools, ManagementStrings.TransactionTypeDriversAndTools());
            Add((int)TransactionType.DriversAndToolsCaching, ManagementStrings.TransactionTypeDriversAndToolsCachingCaching());
            Add((int)TransactionType.WindowsOsMigration, ManagementStrings.WindowsOsMigration());
            Add((int)TransactionType.DeviceProvisioning, ManagementStrings.DeviceProvisioning());
            Add((int)TransactionType.UpdateAppLayer, ManagementStrings.UpdateAppLayer());
            Add((int)TransactionType.Sync, ManagementStrings.Sync());

            // Sixteen entries are added above. A seventeenth TransactionType member without an Add
            // makes the Enum.GetValues length differ from Values.Count, and the constructor
            // throws.
            if (Enum.GetValues(typeof(TransactionType)).Length != Values.Count)
                throw new ArgumentException("One of TransactionType enum name was not assigned");
        }
    }
}
