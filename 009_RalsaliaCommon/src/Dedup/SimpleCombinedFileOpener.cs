using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common.Dedup {
    /// <summary>
    /// Implements the <see cref="CombinedFileOpener"/> class. This class has no additional members.
    /// </summary>
    public class SimpleCombinedFileOpener : CombinedFileOpener {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="SimpleCombinedFileOpener"/>.
        /// </summary>
        /// <param name="fileOpener">
        /// a file opener implementation that will be used to retrieve non-deduplicated files (<see cref="CombinedFileOpener" />).</param>
        public SimpleCombinedFileOpener(IFileOpener fileOpener)
            : base(fileOpener, null) {}

        #endregion
    }
}
