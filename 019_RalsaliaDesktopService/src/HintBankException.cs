/*
 * Message-less exception that HintBank.Withdraw throws when a withdrawal is already pending.
 */
using System;

using Ralsalia.Common.Exceptions;

namespace Ralsalia.Desktop.Service
{
    public class HintBankException : Exception
    {
        public HintBankException()
            : base()
        {
        }
    }
}
