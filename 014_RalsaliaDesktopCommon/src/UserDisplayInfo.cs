using System;

namespace Ralsalia.Desktop.Common
{
    public class UserDisplayInfo
    {
        /// <summary>
        /// When a user is logged on to a specific domain, Windows displays the user who is currently logged on, 
        /// followed by their domain name in parentheses. Normally, this information consists of a user name 
        /// followed by the down-level name of the domain in which the user account resides. For example: JohnSmith (NORTHAMERICA).
        /// </summary>
        public static void Parse(string displayInformation, out string domainName, out string accountName)
        {
            // Only the first '(' and first ')' are used; the text inside has either the form
            // account@domain or is a bare domain name.
            var leftParentshisIndex = displayInformation.IndexOf('(');
            var rightParenthsisIndex = displayInformation.IndexOf(')');

            // Level down-name the account resides in
            var domainNameRawLength = rightParenthsisIndex - leftParentshisIndex - 1;
            // With no parentheses the length comes out as 0 - (-1) - 1 = 0 and an empty string is
            // taken; a ')' before the '(' gives a negative length and throws.
            var accountNameDomainInfoRaw = displayInformation.Substring(leftParentshisIndex + 1, domainNameRawLength);
            // Example: "JohnSmith (jsmith@corp)" gives account "jsmith" and domain "corp".
            var atIndex = accountNameDomainInfoRaw.IndexOf('@');
            // With no '@' the text before '(' is the account and the text inside is the domain.
            if (atIndex < 0)
            {
                accountName = displayInformation.Substring(0, leftParentshisIndex).Trim();
                domainName = accountNameDomainInfoRaw;
                return;
            }
            accountName = accountNameDomainInfoRaw.Substring(0, atIndex);
            domainName = accountNameDomainInfoRaw.Substring(atIndex + 1, accountNameDomainInfoRaw.Length - atIndex - 1);
        }
    }
}
