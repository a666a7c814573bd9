/*
 * Declares an empty presenter class for bandwidth limits with no members.
 */
namespace Management.ClientCommon.Helper
{
    public class IBandwidthLimitsPresenter
    {
    }
}
