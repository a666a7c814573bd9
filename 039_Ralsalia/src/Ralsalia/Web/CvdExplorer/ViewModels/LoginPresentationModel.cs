/*
 * Login page model holding admin mode, fixed at construction, and whether the last attempt failed.
 */
namespace Ralsalia.Web.CvdExplorer.ViewModels
{
    public class LoginPresentationModel
    {
        public LoginPresentationModel(bool adminMode)
        {
            IsAdmin = adminMode;
        }

        public bool IsFailed { get; set; }

        public bool IsAdmin { get; set; }
    }
}
