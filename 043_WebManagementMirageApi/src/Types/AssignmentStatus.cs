/*
 * Named string values for an assignment's status, each const equal to its own identifier; being
 * const, they are copied into calling code at compile time, so changing a value needs every caller
 * rebuilt.
 */
using DocAttributes;

namespace Web.Management.MirageApi.Types
{
    [Since("5.5.0"), EnumToString]
    public class AssignmentStatus
    {
        [StringMember] public const string Pending = "Pending";
        [StringMember] public const string Downloading = "Downloading";
        [StringMember] public const string Committing = "Committing";
        [StringMember] public const string Done = "Done";
        [StringMember] public const string Blocked = "Blocked";
        [StringMember] public const string Throttled = "Throttled";
        [StringMember] public const string Rejected = "Rejected";
        [StringMember] public const string Cancelled = "Cancelled";
        [StringMember] public const string Total = "Total";
        [StringMember] public const string PendingBiCopy = "PendingBiCopy";

        /// <summary>
        /// The only constant in this class without [StringMember].
        /// </summary>
        public const string Others = "Others";
    }
}
