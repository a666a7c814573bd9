/*
 * Thrown by MatchMaker when a Nop directory has no matching source directory.
 */
#region

using System;

#endregion

namespace Ralsalia.Common.DesktopUtils
{
    public class MatchMakerException : Exception
    {
        public MatchMakerException(string s) : base(s)
        {
        }
    }
}
