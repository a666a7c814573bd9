/*
 * Base model carrying admin mode and user name for the shared layout. The parameterless
 * constructor leaves them false and null.
 */
using System;
using System.Web;

namespace Ralsalia.Web.CvdExplorer.ViewModels
{
    public class SiteMasterModel
    {
        public Boolean AdminMode { get; set; }

        public string UserName { get; set; }

        public SiteMasterModel()
        {
        }

        public SiteMasterModel(bool adminMode, string userName)
        {
            AdminMode = adminMode;
            UserName = userName;
        }
    }
}
