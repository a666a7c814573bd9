using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// The Suspended result; Manual carries which kind of suspension it is, as its sender tells it,
    /// and travels with the error.
    /// </summary>
    [Serializable]
    public class CvdSuspendedError : ServerError
    {
        public CvdSuspendedError(bool manual)
            : base(Code.Suspended)
        {
            Manual = manual;
        }

        public bool Manual { get; private set; }
    }
}
