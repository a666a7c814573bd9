using System.Collections.Generic;

namespace Ralsalia.Agent.Streaming
{
    /// <summary>
    /// The places in a streamed download that hold the same data: Copies lists them in the order
    /// they were found.
    /// </summary>
    public class CreateCopyInfo
    {
        private readonly List<CreateCopyInfoElement> copies = new List<CreateCopyInfoElement>();

        public List<CreateCopyInfoElement> Copies
        {
            get { return copies; }
        }
    }
}
