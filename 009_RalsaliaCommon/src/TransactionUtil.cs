/*
 * Two predicates over TransactionType, each a plain equality check against four listed values; any
 * other value returns false.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    /// <summary>
    /// Classifies transaction types; UpdateBaseImage and UpdateAppLayer are in both groups.
    /// </summary>
    public sealed class TransactionUtil
    {
        public static bool IsLayerTransaction(TransactionType type)
        {
            return type == TransactionType.UpdateBaseImage ||
                   type == TransactionType.BaseImageVerification ||
                   type == TransactionType.BaseImageCaching ||
                   type == TransactionType.UpdateAppLayer;
        }

        public static bool IsAssignTransaction(TransactionType type)
        {
            return type == TransactionType.UpdateBaseImage ||
                   type == TransactionType.WindowsOsMigration ||
                   type == TransactionType.DeviceProvisioning ||
                   type == TransactionType.UpdateAppLayer;
        }
    }
}
