/*
 * Presenter for base-image properties with a single parameterless Show method.
 */
namespace Management.ClientCommon.Presenters
{
    public interface IBIPropertiesPresenter
    {
        void Show();
    }
}
