using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    /// <summary>
    /// Classifies transaction types; LAYER and MIRROR are in both groups.
    /// </summary>
    public sealed class TransactionUtil
    {
        public static bool IsLayerTransaction(TransactionType type)
        {
            return type == TransactionType.LAYER ||
                   type == TransactionType.DIFF_LAYER ||
                   type == TransactionType.LOCAL_ONLY ||
                   type == TransactionType.MIRROR;
        }

        public static bool IsAssignTransaction(TransactionType type)
        {
            return type == TransactionType.LAYER ||
                   type == TransactionType.LAYER_MERGE ||
                   type == TransactionType.RANGED_LAYER ||
                   type == TransactionType.MIRROR;
        }
    }
}
