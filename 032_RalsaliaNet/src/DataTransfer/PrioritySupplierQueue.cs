/*
 * Builds an in-memory queue of data and meta streams to send from a manifest, then serves them in
 * priority order, with a separate urgent queue for boosted signatures. Init reads the whole
 * manifest once, sorts the entries and disposes of the enumerator. Boost requests are only
 * recorded in BoostToUrgentPriority and are moved into the urgent queue on the next Dequeue or
 * Shuffle. Peek, Dequeue, Shuffle and BoostToUrgentPriority lock on the instance, and
 * ProcessUrgentList runs inside those locks.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.DataTransfer.TransferStreams;

namespace Ralsalia.Net.DataTransfer
{
  public class PrioritySupplierQueue : ISupplierQueue, IPriorityBooster
  {
    private static readonly ILogger logger = LogFactory.GetLogger(typeof(PrioritySupplierQueue));
    /// <summary>
    /// Set to null once Init has consumed it, so Dispose disposes of it only if Init never ran.
    /// </summary>
    private IEnumerator<ManifestNode> manifestIterator;
    private readonly LinkedList<SuppliedStreamInfo> queue = new LinkedList<SuppliedStreamInfo>();
    /// <summary>
    /// Peek and Dequeue take entries from here before the main queue.
    /// </summary>
    private readonly Queue<SuppliedStreamInfo> urgentQueue = new Queue<SuppliedStreamInfo>();
    /// <summary>
    /// Pending boost requests, which are applied and cleared by ProcessUrgentList.
    /// </summary>
    private readonly List<Signature> sigsToBoost = new List<Signature>();

    public PrioritySupplierQueue(IEnumerator<ManifestNode> manifestIterator)
    {
      this.manifestIterator = manifestIterator;
    }

    public void Init()
    {
      List<PrioritizedInfo> infos = new List<PrioritizedInfo>();
      while (manifestIterator.MoveNext())
      {
        ManifestNode node = manifestIterator.Current;
        if (!SkipNode(node))
        {
          string nodePath = node.Path;

          // A data-bearing file yields a data entry with its size, and a node with meta content
          // yields a separate meta entry with size 0, so one file can produce two entries.
          if (node.IsContentData() && node.Type == EntryType.File)
          {
            FileEntry fileNode = (FileEntry)node;
            infos.Add(new PrioritizedInfo(new SuppliedStreamInfo(nodePath, fileNode.DataSignature, fileNode.Size, true, false, fileNode.Source), node.Priority));
          }

          if (node.IsContentMeta())
          {
            // Any node that is not a File is marked as a directory for its meta stream.
            bool isDir = node.Type != EntryType.File;
            infos.Add(new PrioritizedInfo(new SuppliedStreamInfo(nodePath, node.MetaSignature, 0, false, isDir, node.Source), node.Priority));
          }
        }
      }

      this.manifestIterator.Dispose();
      manifestIterator = null;

      // Order by priority, then path, and then data before meta.
      infos.Sort(CompareStreamInfos);
      foreach (PrioritizedInfo info in infos)
      {
        this.queue.AddLast(info.Info);
      }
    }

    private static int CompareStreamInfos(PrioritizedInfo lhs, PrioritizedInfo rhs)
    {
      // Arguments are swapped, so the sort is by descending priority: an entry with priority 5
      // sorts before one with priority 1.
      int priorityDiff = rhs.Priority.CompareTo(lhs.Priority);
      if (priorityDiff != 0)
        return priorityDiff;

      int pathDiff = StringUtils.CompareIgnoreCase(lhs.Info.Path, rhs.Info.Path);
      if (pathDiff != 0)
        return pathDiff;

      if (lhs.Info.IsData == rhs.Info.IsData)
        return 0;

      // For the same priority and same path, such as a file's data and meta entries, the data
      // entry comes first.
      return lhs.Info.IsData ? -1 : 1;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public SuppliedStreamInfo Peek()
    {
      if (urgentQueue.Count > 0)
      {
        SuppliedStreamInfo info = urgentQueue.Peek();
        logger.TraceFormat("Taking next item from urgent queue: {0}", info);
        return info;
      }

      return queue.Count == 0 ? null : queue.First.Value;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Dequeue()
    {
      // Removes the urgent head if there is one, otherwise the main head; with both empty,
      // LinkedList.RemoveFirst throws InvalidOperationException.
      if (urgentQueue.Count > 0)
        urgentQueue.Dequeue();
      else
        queue.RemoveFirst();

      logger.TraceFormat("Dequeue current entry, next: {0}", queue.Count > 0 ? queue.First.Value : null);

      ProcessUrgentList();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Shuffle()
    {
      // Rotates the urgent queue round-robin: for example [A, B, C] becomes [B, C, A], so the next
      // Peek returns B.
      if (urgentQueue.Count > 1)
      {
        SuppliedStreamInfo info = urgentQueue.Dequeue();
        urgentQueue.Enqueue(info);
        logger.TraceFormat("Round-robin over urgent queue (total entries: {0})", urgentQueue.Count);
      }

      ProcessUrgentList();
    }

    private static bool SkipNode(ManifestNode currentNode)
    {
      // Entries with no content, or entries whose operation is Delete or MovedToBi, produce no
      // streams.
      return currentNode.IsContentNone() || currentNode.Operation == ManifestOperation.Delete || currentNode.Operation == ManifestOperation.MovedToBi;
    }

    public void Dispose()
    {
      if (manifestIterator != null)
      {
        manifestIterator.Dispose();
        manifestIterator = null;
      }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void BoostToUrgentPriority(Signature sig)
    {
      sigsToBoost.Add(sig);
    }

    private void ProcessUrgentList()
    {
      // Each pending signature moves at most its first matching main-queue entry to the urgent
      // queue; signatures already dequeued or already urgent are not found and are only logged.
      foreach (Signature sig in sigsToBoost)
      {
        LinkedListNode<SuppliedStreamInfo> node = FindNode(sig);
        if (node != null)
        {
          logger.TraceFormat("Boosted priority for: {0}", node.Value);
          urgentQueue.Enqueue(node.Value);
          queue.Remove(node);
        }
        else
        {
          logger.TraceFormat("Unknown signature for boost priority: {0}", sig);
        }
      }

      sigsToBoost.Clear();
    }

    private LinkedListNode<SuppliedStreamInfo> FindNode(Signature sig)
    {
      // Linear scan from the head, so each boost costs time proportional to the queue length.
      for (LinkedListNode<SuppliedStreamInfo> node = queue.First; node != null; node = node.Next)    
      {
        if (node.Value.StreamSignature.Equals(sig))
          return node;
      }

      return null;
    }

    /// <summary>
    /// Pairs a stream entry with its manifest priority just long enough for sorting in Init.
    /// </summary>
    private struct PrioritizedInfo
    {
      private readonly SuppliedStreamInfo info;
      private readonly uint priority;

      public PrioritizedInfo(SuppliedStreamInfo info, uint priority)
      {
        this.info = info;
        this.priority = priority;
      }

      public SuppliedStreamInfo Info
      {
        get { return this.info; }
      }

      public uint Priority
      {
        get { return this.priority; }
      }
    }
  }
}
