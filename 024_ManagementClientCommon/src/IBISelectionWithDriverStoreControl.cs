/*
 * Gives access to the inner IBISelectionOrUseCurrentControl that handles base layer selection.
 */
namespace Management.ClientCommon
{
    public interface IBISelectionWithDriverStoreControl
    {
        IBISelectionOrUseCurrentControl BaseLayerSelectionControl { get; }
    }
}
