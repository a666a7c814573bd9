using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Legacy ("v2") state as seven fields separated by ';': ids each followed by ',', index, task
    /// id, state number, processed files, total files, last connect time. Example:
    /// "&lt;id&gt;,&lt;id&gt;,;1;&lt;taskId&gt;;2;10;40;0" is at the second CVD, in
    /// AfterContainerDisconnect, with 10 of 40 files done.
    /// </summary>
    public class RemoveCvdWorkTaskState
    {
        //IDs of CVDs that need to be removed
        public IList<PvdId> CvdIds;
        //Index to the current cvd being removed
        public int CvdIndex;

        /// <summary>
        /// The taskId of a task that was executed to create this list, used to enable continuation of multiple unfinished removals.
        /// </summary>
        public TaskId TaskId;

        //State of the removal in the current cvd
        public RemoveCvdWorkTask.TaskState CurrentState;

        //Number of processed File For Remove Cvd
        public long CurrentFileCount;

        //Total files to process
        public long CvdFileCount;

        public long LastConnectTime;

        public static RemoveCvdWorkTaskState Parse(string data)
        {
            RemoveCvdWorkTaskState res = new RemoveCvdWorkTaskState();
            // Fewer than seven fields throws IndexOutOfRangeException, and a non-numeric count
            // throws FormatException. Only the task id field tolerates bad input.
            string[] tokens = data.Split(';');
            res.CvdIds = ParseCvdIds(tokens[0]);
            res.CvdIndex = int.Parse(tokens[1]);
            try
            {
                // A FormatException from TaskId.Parse leaves TaskId null instead of failing the
                // whole parse.
                res.TaskId = TaskId.Parse(tokens[2]);
            }
            catch (FormatException)
            {
                res.TaskId = null;
            }
            // The cast does no range check, so any integer is accepted, even one outside the enum.
            res.CurrentState = (RemoveCvdWorkTask.TaskState)int.Parse(tokens[3]);
            res.CurrentFileCount = long.Parse(tokens[4]);
            res.CvdFileCount = long.Parse(tokens[5]);
            res.LastConnectTime = long.Parse(tokens[6]);

            return res;
        }

        private static IList<PvdId> ParseCvdIds(string cvdList)
        {
            // RemoveEmptyEntries drops the trailing comma written by SerializeCvds. An empty field
            // gives an empty list.
            string[] ids = cvdList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            IList<PvdId> res = new List<PvdId>();
            for (int i = 0; i < ids.Length; i++)
            {
                res.Add(PvdId.Parse(ids[i]));
            }

            return res;
        }

        /// <summary>
        /// Internal method, used for last state saving of the worker.
        /// </summary>
        public string SerializeToString()
        {
            // The field order must match Parse. A null TaskId produces an empty third field,
            // because concatenating null adds nothing.
            return SerializeCvds()
                + ";" + CvdIndex
                + ";" + (TaskId != null ? TaskId.Id.ToString() : null)
                + ";" + ((short)CurrentState)
                + ";" + CurrentFileCount
                + ";" + CvdFileCount
                + ";" + LastConnectTime;
        }

        /// <summary>
        /// Every id, including the last, is followed by ','. A null CvdIds throws here.
        /// </summary>
        private string SerializeCvds()
        {
            StringBuilder res = new StringBuilder();
            foreach (PvdId cvdId in CvdIds)
            {
                res.Append(cvdId.Id.ToString());
                res.Append(',');
            }

            return res.ToString();
        }       
    }

    /// <summary>
    /// State for a task that is aware of one cvd id only. This classes are exist for task backwards compatibility,
    /// in order to allow the database to store and restart the task as it is.
    /// </summary>
    public class RemoveCvdWorkTaskObsoleteState
    {
        //The ID of the cvd to be removed
        public PvdId CvdId;

        /// <summary>
        /// The taskId of a task that was executed to create this list, used to enable continuation of multiple unfinished removals.
        /// </summary>
        public TaskId TaskId;

        //State of the removal in the current cvd
        public RemoveCvdWorkTask.TaskState CurrentState;

        //Number of processed File For Remove Cvd
        public long CurrentFileCount;

        //Total files to process
        public long CvdFileCount;

        public long LastConnectTime;

        /// <summary>
        /// Older single-CVD form with six fields and no index: id, task id, state number, processed
        /// files, total files, last connect time. Missing fields or bad numbers throw, as in the
        /// list form.
        /// </summary>
        public static RemoveCvdWorkTaskObsoleteState Parse(string data)
        {
            RemoveCvdWorkTaskObsoleteState res = new RemoveCvdWorkTaskObsoleteState();
            string[] tokens = data.Split(';');
            res.CvdId = PvdId.Parse(tokens[0]);
            try
            {
                res.TaskId = TaskId.Parse(tokens[1]);
            }
            catch (FormatException)
            {
                res.TaskId = null;
            }
            res.CurrentState = (RemoveCvdWorkTask.TaskState)int.Parse(tokens[2]);
            res.CurrentFileCount = long.Parse(tokens[3]);
            res.CvdFileCount = long.Parse(tokens[4]);
            res.LastConnectTime = long.Parse(tokens[5]);

            return res;
        }
    }
}
