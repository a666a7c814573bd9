/*
 * Bit-flag helpers for ResumeStateInfo. Each query reports whether every bit of one flag is set in
 * the value. Each Mark method ORs a flag into the caller's value by reference, so a flag can be
 * added but no method here clears one.
 */
namespace Ralsalia.Net.Dedup
{
    public static class ResumeStateUtils
    {
        public static bool HasData(ResumeStateInfo resumeStateInfo)
        {
            // Masking and comparing with the flag itself means that a multi-bit flag counts as set
            // only when all of its bits are present.
            return (resumeStateInfo & ResumeStateInfo.HasData) == ResumeStateInfo.HasData;
        }

        public static bool IsDataValidated(ResumeStateInfo resumeStateInfo)
        {
            return (resumeStateInfo & ResumeStateInfo.DataValidated) == ResumeStateInfo.DataValidated;
        }

        public static bool IsDataVirtual(ResumeStateInfo resumeStateInfo)
        {
            return (resumeStateInfo & ResumeStateInfo.DataIsVirtual) == ResumeStateInfo.DataIsVirtual;
        }

        public static bool HasMetadata(ResumeStateInfo resumeStateInfo)
        {
            return (resumeStateInfo & ResumeStateInfo.HasMetadata) == ResumeStateInfo.HasMetadata;
        }

        public static bool IsMetaValidated(ResumeStateInfo resumeStateInfo)
        {
            return (resumeStateInfo & ResumeStateInfo.MetaValidated) == ResumeStateInfo.MetaValidated;
        }

        public static void MarkDataValidated(ref ResumeStateInfo value, bool validated)
        {
            // Passing false ORs in None and leaves the value unchanged, so a flag that is already
            // set is not cleared.
            value |= (validated ? ResumeStateInfo.DataValidated : ResumeStateInfo.None);
        }

        public static void MarkHasData(ref ResumeStateInfo value)
        {
            value |= ResumeStateInfo.HasData;
        }

        public static void MarkVirtualData(ref ResumeStateInfo value)
        {
            value |= ResumeStateInfo.DataIsVirtual;
        }

        public static void MarkMetaValidated(ref ResumeStateInfo value, bool validated)
        {
            // Same as MarkDataValidated: false leaves any existing MetaValidated bit in place.
            value |= (validated ? ResumeStateInfo.MetaValidated : ResumeStateInfo.None);
        }

        public static void MarkHasMeta(ref ResumeStateInfo value)
        {
            value |= ResumeStateInfo.HasMetadata;
        }
    }
}
