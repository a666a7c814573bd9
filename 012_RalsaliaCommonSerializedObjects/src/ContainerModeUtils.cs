/*
 * Classifies container modes: a mode counts as suspended when it is manually suspended,
 * auto-suspending or auto-suspended, so a container that is still auto-suspending already reports
 * as suspended.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public static class ContainerModeUtils 
    {
        public static bool IsSuspended(ContainerMode mode)
        {
            return mode == ContainerMode.ManuallySuspended || IsAutoSuspended(mode);
        }

        public static bool IsAutoSuspended(ContainerMode mode)
        {
            return mode == ContainerMode.AutoSuspending || mode == ContainerMode.AutoSuspended;
        }
            
    }
}
