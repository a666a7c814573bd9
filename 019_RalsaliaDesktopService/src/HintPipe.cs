/*
 * Talks to a minifilter driver through a port opened by Connect, which must run before any send.
 * Fixed commands are pre-encoded as byte arrays. PID announcements are sent as marshalled structs.
 * GetAllMessages pulls batches of hints until the configured window is reached or the driver
 * returns an empty batch. It translates each path, drops those that fail to translate, then
 * queries the driver's overflow flag. Overflowed returns the result of that last query.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
   public class HintPipe : IHintPipe
   {
      private readonly UnicodeEncoding encoding = new UnicodeEncoding();

      /// <summary>
      /// The command constants are turned into bytes once, in machine byte order, and the same
      /// arrays are reused for every send.
      /// </summary>
      private static readonly byte[] getMessageBuffer = BitConverter.GetBytes(DriverConstants.MR_HINT_PIPE_GET_MESSAGES);
      private static readonly byte[] checkOverflowBuffer = BitConverter.GetBytes(DriverConstants.MR_HINT_PIPE_CHECK_OVERFLOW);
      private static readonly byte[] stopCollectingBuffer = BitConverter.GetBytes(DriverConstants.MR_HINT_PIPE_STOP_COLLECTING);
      private static readonly byte[] startCollectingBuffer = BitConverter.GetBytes(DriverConstants.MR_HINT_PIPE_START_COLLECTING);
      private static readonly byte[] lockDataDirectoryBuffer = BitConverter.GetBytes(DriverConstants.MR_HINT_PIPE_LOCK_DATA_DIRECTORY);
      private static readonly byte[] unlockDataDirectoryBuffer = BitConverter.GetBytes(DriverConstants.MR_HINT_PIPE_UNLOCK_DATA_DIRECTORY);
      private static readonly byte[] announceServiceStarted = BitConverter.GetBytes(DriverConstants.MR_HINT_PIPE_ANNOUNCE_START_SERVICE);

      private IMiniFilterPipe miniFilterPipe;
      private bool overflowed;
      private string port;

      public void Connect(string port)
      {
         this.port = port;
         miniFilterPipe = T.Self.CreateMiniFilterPipe(port);
      }

      /// <summary>
      /// The setting is read from configuration on every access, so the loop in GetAllMessages
      /// rereads it each iteration.
      /// </summary>
      private uint HintWindowSize
      {
         get { return (uint) T.Self.GetConfiguration().GetConfigInt("hintWindowSize"); }
      }

      public void AnnouncePrimaryPid()
      {
         AnnouncePid(DriverConstants.MR_HINT_PIPE_SET_SERVICE_PID, T.Self.GetCurrentProcessId());
      }

      public void AnnounceSecondaryPid(int pid)
      {
         AnnouncePid(DriverConstants.MR_HINT_PIPE_SET_NOTIFIER_PID, pid);
      }

      public void AnnounceTertiaryPid(int pid)
      {
         AnnouncePid(DriverConstants.MR_HINT_PIPE_SET_OFFLINE_PASSTHROUGH_PID, pid);
      }

      public void AnnounceLsassPid(int pid)
      {
         AnnouncePid(DriverConstants.MR_HINT_PIPE_SET_LSASS_PID, pid);
      }

      public void AnnounceAuxiliaryPid(int pid)
      {
         AnnouncePid(DriverConstants.MR_HINT_PIPE_SET_AUXILIARY_PID, pid);
      }

      /// <summary>
      /// The request code selects which role the PID is announced for. The struct is converted to
      /// bytes and sent as one message.
      /// </summary>
      public void AnnouncePid(int request, int pid)
      {
         var announcePidStruct=new DriverConstants.MR_HINT_SET_PID();
         announcePidStruct.request = request;
         announcePidStruct.pid = pid;

         byte[] buffer = ConvertUtils.StructureToByteArray(announcePidStruct);
         miniFilterPipe.SendMessage(buffer);
      }

      public void LockDataDirectory()
      {
         miniFilterPipe.SendMessage(lockDataDirectoryBuffer);
      }

      public void UnlockDataDirectory()
      {
         miniFilterPipe.SendMessage(unlockDataDirectoryBuffer);
      }

      public void AnnounceServiceStarted()
      {
         miniFilterPipe.SendMessage(announceServiceStarted);
      }

      /// <summary>
      /// Does nothing if Connect was never called.
      /// </summary>
      public void Dispose()
      {
         if (miniFilterPipe != null)
            miniFilterPipe.Dispose();
      }

      public ICollection<Hint> GetAllMessages()
      {
         List<Hint> messages = new List<Hint>();
         // The window is a soft limit, because each batch is appended whole. For example, with a
         // window of 1000 and 900 hints held, a batch of 300 ends the loop at 1200.
         while (messages.Count < HintWindowSize)
         {
            if (!GetHintsFromDriver(messages))
               break;
         }

         // Overflow is queried only after the draining loop ends, so the flag reflects the state
         // after this read.
         QueryOverflow();

         return messages;
      }

      public bool Overflowed()
      {
         return overflowed;
      }

      public void StopCollecting()
      {
         miniFilterPipe.SendMessage(stopCollectingBuffer);
      }

      public void StartCollecting()
      {
         miniFilterPipe.SendMessage(startCollectingBuffer);
      }

      private void QueryOverflow()
      {
         Int32 actualOutBufferSize;
         byte[] buffer = miniFilterPipe.SendMessage(checkOverflowBuffer, out actualOutBufferSize);
         Int32 overflow = BitConverter.ToInt32(buffer, 0);
         // Only the value 1 sets the flag; any other value clears it.
         overflowed = overflow == 1;
      }

      private bool GetHintsFromDriver(List<Hint> messages)
      {
         Int32 actualOutBufferSize;
         byte[] buffer = miniFilterPipe.SendMessage(getMessageBuffer, out actualOutBufferSize);
         // Only the first actualOutBufferSize bytes of the reply are parsed.
         ICollection<Hint> newHints = T.Self.DeserializeHints(buffer, 0, actualOutBufferSize);
         AddHints(messages, newHints);
         // The loop continues based on the raw batch size before translation. A batch whose paths
         // all fail to translate still keeps the loop going.
         return newHints.Count > 0;
      }

      private void AddHints(List<Hint> messages, ICollection<Hint> newHints)
      {
         string translated;
         foreach (var hint in newHints)
         {
            translated = T.Self.TranslateHint(hint.FilePath);
            if (translated != null)
               messages.Add(new Hint(translated, hint.HintType, hint.IndexNumber));
         }
      }
   }
}
