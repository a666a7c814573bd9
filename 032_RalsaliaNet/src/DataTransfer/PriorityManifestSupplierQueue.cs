/*
 * Hands out manifest nodes in two passes over the same streaming manifest: the first pass takes
 * only nodes with a nonzero Priority, and once the base queue runs dry, the enumerator is
 * recreated for a second pass over the Priority-zero nodes. The three overrides add the priority
 * filter on top of the base class checks.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.DataTransfer
{
  public class PriorityManifestSupplierQueue : ManifestSupplierQueue
  {
    private readonly IStreamingManifest manifest;
    /// <summary>
    /// True during the first pass over nonzero-priority nodes; it is cleared once the first pass is
    /// exhausted.
    /// </summary>
    private bool firstRun = true;

    public PriorityManifestSupplierQueue(IStreamingManifest manifest)
      : base(manifest.GetEnumerator())
    {
      this.manifest = manifest;
    }

    public override void Dequeue()
    {
      base.Dequeue();
      // When the first pass is exhausted, the old enumerator is disposed, a fresh one is taken
      // from the manifest, and the base Dequeue runs again with firstRun now false.
      if (this.Peek() == null && firstRun)
      {
        manifestIterator.Dispose();
        manifestIterator = manifest.GetEnumerator();
        firstRun = false;
        base.Dequeue();
      }
    }

    protected override bool ShouldCreateDataStream(Ralsalia.Common.Manifest.ManifestNode currentNode)
    {
      return base.ShouldCreateDataStream(currentNode) && IsCorrectPriority(currentNode);
    }

    protected override bool ShouldCreateMetaStream(Ralsalia.Common.Manifest.ManifestNode currentNode)
    {
      return base.ShouldCreateMetaStream(currentNode) && IsCorrectPriority(currentNode);
    }

    protected override bool SkipNode(Ralsalia.Common.Manifest.ManifestNode currentNode)
    {
      return base.SkipNode(currentNode) || !IsCorrectPriority(currentNode);
    }

    private bool IsCorrectPriority(Ralsalia.Common.Manifest.ManifestNode currentNode)
    {
      // && binds tighter than ||: priority 3 passes only on the first run, and priority 0 passes
      // only on the second.
      return firstRun && currentNode.Priority != 0 || !firstRun && currentNode.Priority == 0;
    }

  }
}
