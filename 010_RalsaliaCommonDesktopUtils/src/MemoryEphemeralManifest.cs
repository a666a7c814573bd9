using Ralsalia.Common.Manifest;

namespace Ralsalia.Common.DesktopUtils
{
    /// <summary>
    /// An ephemeral manifest held in memory: the caller writes through Writer, then reads the
    /// same manifest back through Reader. The default factory of Real.
    /// </summary>
    public class MemoryEphemeralManifest : IEphemeralManifest
    {
        private readonly StreamingWriteManifest writer = new StreamingWriteManifest();

        public static IEphemeralManifest CreateEphemeralManifest()
        {
            return new MemoryEphemeralManifest();
        }

        public IStreamingWriteManifest Writer
        {
            get { return writer; }
        }

        public IStreamingManifest Reader
        {
            get { return writer.Result; }
        }
    }
}
