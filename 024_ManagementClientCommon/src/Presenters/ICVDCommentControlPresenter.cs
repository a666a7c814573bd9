/*
 * Presenter for the CVD comment control that exposes only Close.
 */
namespace Management.ClientCommon.Presenters
{
    public interface ICVDCommentControlPresenter
    {
        void Close();    
    }
}
