using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// The CanceledByUser result, telling which user action canceled the work.
    /// </summary>
    [Serializable]
    public class CanceledByUserError : ServerError
    {
        public CanceledByUserError(CancelSource source)
            : base(Code.CanceledByUser)
        {
            Source = source;
        }

        public CancelSource Source { get; private set; }
    }
}
