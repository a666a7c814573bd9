/*
 * Wraps forms authentication and also keeps a separate "userName" cookie holding the encrypted
 * user name. SignIn sets the forms cookie and then that cookie. When remember is false, it instead
 * sends a "userName" cookie dated seven days in the past, which makes the browser drop any earlier
 * one. GetAuthCookieUserName reads the cookie back and decrypts it, and gives an empty string when
 * the cookie is missing.
 */
using System;
using System.Web;
using System.Web.Security;

namespace Web.Common
{
    public class FormsAuthenticationWrapper : IFormsAuthentication
    {
        public string GetAuthCookieUserName(HttpRequestBase request)
        {
            HttpCookie userNameCookie = request.Cookies["userName"];
            string user = "";
            if (userNameCookie != null)
            {
                user = StringEncryptor.Decrypt(userNameCookie.Values["uname"]);
            }

            return user;
        }
        
        public void SignOut()
        {
            FormsAuthentication.SignOut();
        }

        private void SetAuthCookie(string userName, bool createPersistentCookie)
        {
            FormsAuthentication.SetAuthCookie(userName, createPersistentCookie);
        }

        public void SignIn(string userName, string psw, bool remember)
        {
            SetAuthCookie(userName, remember);
            SetUserNameCookie(userName, remember);
        }

        private void SetUserNameCookie(string userName, bool remember)
        {
            if (remember)
            {
                HttpCookie userNameCookie = new HttpCookie("userName");
                userNameCookie["uname"] = StringEncryptor.Encrypt(userName);
                userNameCookie.Expires = DateTime.Now.AddMonths(1);
                // With no current HttpContext, as outside a request, the null-conditional skips
                // writing the cookie and raises no error.
                HttpContext.Current?.Response.Cookies.Add(userNameCookie);
            }
            else
            {
                HttpCookie userNameCookie = new HttpCookie("userName");
                userNameCookie.Expires = DateTime.Now.AddDays(-7);
                HttpContext.Current?.Response.Cookies.Add(userNameCookie);
            }
        }

        public TimeSpan TimeOutConfig
        {
            // Reflects the forms authentication timeout from configuration.
            get { return FormsAuthentication.Timeout; }
        }
    }
}
