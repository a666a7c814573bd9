/*
 * Abstracts forms sign-in, sign-out, reading the user name from a request's authentication cookie,
 * and a configured timeout.
 */
using System;
using System.Web;
using System.Web.Security;

namespace Web.Common
{
  public interface IFormsAuthentication
  {
	string GetAuthCookieUserName(HttpRequestBase request);
	void SignOut();
	void SignIn(string userName, string psw, bool remember);
	TimeSpan TimeOutConfig { get; }
  }
}
