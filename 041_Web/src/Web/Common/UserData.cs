/*
 * Holds one signed-in user's session values as plain auto-properties: a session token, a role set,
 * the user and domain names, the role currently in use, and a display name. It implements
 * IUserData, so code that stores and reads session data can work with it through that interface.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Common.Win32Interop;

namespace Web.Common
{
    /// <summary>
    /// class for save data saved in session 
    /// </summary>
    public class UserData: IUserData
    {
        /// <summary>
        /// user token:SessionToken
        /// </summary>
        public SessionToken UserToken 
        {
            get;
            set;            
        }
        /// <summary>
        /// user roles:BuildInRoles
        /// </summary>
        public BuiltInRoles UserRoles 
        {
            get;
            set;            
        }
        /// <summary>
        /// user name
        /// </summary>
        public string UserName 
        {
            get;
            set;            
        }
        /// <summary>
        /// user domain
        /// </summary>
        public string UserDomain 
        {
            get;
            set;            
        }
        
        /// <summary>
        /// Separate from UserRoles, and nothing here ties the two together, so setting one leaves
        /// the other unchanged.
        /// </summary>
        public BuiltInRoles UserCurrentRole 
        {
            get;
            set;            
        }

        public string Name 
        {
            get;       
            set;     
        }

        /// <summary>
        /// Only UserName, UserDomain, UserCurrentRole and Name go into the text; UserToken and
        /// UserRoles are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Username='{0}', UserDomain='{1}', UserCurrentRole='{2}', Name='{3}'", 
                this.UserName, this.UserDomain, this.UserCurrentRole, this.Name);
        }

    }
}
