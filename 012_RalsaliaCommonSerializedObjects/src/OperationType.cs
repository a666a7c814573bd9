/*
 * Tells two operations apart: Signalling at 0 and LayerUpdate at 1.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum OperationType
    {
        Signalling,
        LayerUpdate
    }
}
