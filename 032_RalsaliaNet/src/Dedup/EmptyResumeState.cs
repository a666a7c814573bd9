/*
 * Resume state with nothing recorded: every path lookup returns None, and lookup by signature is
 * not supported.
 */
using Ralsalia.Common.Signatures;
namespace Ralsalia.Net.Dedup
{
    class EmptyResumeState : IResumeState
    {
        public ResumeStateInfo GetState(string path)
        {
            return ResumeStateInfo.None;
        }

        public ResumeStateInfo GetState(Signature signature)
        {
            throw new System.NotSupportedException();
        }
    }
}
