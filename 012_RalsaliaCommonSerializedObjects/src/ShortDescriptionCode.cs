using System;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// The code of an event's short description and its text.
    /// </summary>
    [Serializable]
    public class ShortDescriptionCode
    {
        public virtual long Id { get; set; }

        public virtual string String { get; set; }
    }
}
