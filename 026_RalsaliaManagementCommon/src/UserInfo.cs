/*
 * Serializable holder for a single full-name string, stored as given with no checks.
 */
using System;

namespace Ralsalia.Management.Common
{
    [Serializable]
    public class UserInfo
    {
        private String fullName;
        public String FullName
        {
            get { return fullName; }
            set { fullName = value; }
        }
    }
}
