/*
 * Cancels one task in the database given its id, then clears the work queue and container state
 * tied to it. Main builds an ArgumentsParser from the command line and hands it to
 * TaskRemoveQueries. Its Run first looks up the task's work queue id, then the pvd ids on that
 * queue, then the container id for each pvd, storing each result in ParsedArgs.Parameters for the
 * later steps. It then sets the task status, updates the matching containers and deletes the queue
 * rows. Every SQL statement is built from a numeric id by GetCommandByDescription and is run on
 * its own connection by ExecuteQuery, which echoes the result rows to the console.
 */
using System;
using System.Linq;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.ForceTaskRemove
{
    /// <summary>
    /// This class receives a task id and cancel the task. It will not treat failure of PVD suspension.
    /// It is meant to be a recovery tool for management tasks or the quotes calculation task.
    /// It does not work for pending task, that has not been assigned to Task Executor.
    /// </summary>
    [DevTool("Database", "Force remove blocked tasks from Mirage DB")]
    public class ForceTaskRemove
    {
        /// <summary>
        /// Codes written into or matched in the UPDATE statements below: Canceled for
        /// TaskInfo.StatusCode, AutoSuspending and Resumed for Container.State.
        /// </summary>
        private const int Canceled = 1;
        private const int AutoSuspending = 1;
        private const int Resumed = 0;

        /// <summary>
        /// Returns 0 when every step completed. Returns 1 after a SyntaxException, which also
        /// prints the usage text, or after any other exception, which prints the exception and its
        /// inner exception to standard error. Database changes made before a failing step stay
        /// applied, since each statement runs on its own.
        /// </summary>
        public static int Main(string[] args)
        {
            int exitVal;
            try
            {
                var parser = new ArgumentsParser(new System.Collections.Generic.List<string>(args));
                var taskToRemove = new TaskRemoveQueries(parser);
                taskToRemove.Run();
                exitVal = 0;
            }
            catch (SyntaxException se)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine("Syntax error: " + se.Message);
                Console.Error.WriteLine();
                ArgumentsParser.PrintUsage();
                exitVal = 1;
            }
            catch (Exception ex) // general exception handler
            {
                Console.Error.WriteLine("Caught exception: {0}", ex);
                Console.Error.WriteLine("Inner exception: {0}", ex.InnerException);
                exitVal = 1;
            }

            return exitVal;
        }



        /// <summary>
        /// This class builds a inquiries to the Mirage server Db. 
        /// It could either be a command that creates a report for the customer counsel, or updating the database.
        /// </summary>
        public class TaskRemoveQueries
        {
            /// <summary>
            /// Static, so it is shared by all instances and each constructor call replaces it. The
            /// lookup steps also write their findings into its Parameters object, which the removal
            /// steps then read.
            /// </summary>
            private static ArgumentsParser ParsedArgs { get; set; }

            public enum SqlCommand
            {
                GetTaskWorkQueueId,
                GetWorkQueueCvdIds,
                GetCvdContainerId,
                GetUpdateTaskStatusCode,
                GetUpdateContainerState,
                GetDeleteWorkQueueTask,
                GetDeleteWorkQueueByPvd
            }

            /// <summary>
            /// Constrcutor simply sets the argumetns
            /// </summary>
            public TaskRemoveQueries(ArgumentsParser parsedArgs)
            {
                ParsedArgs = parsedArgs;
            }

            /// <summary>
            /// This is the main function
            /// Get the arguments for the task, print the details and then remove task.
            /// </summary>
            public void Run()
            {
                // The lookups must run before RemoveTask, which reads the work queue id and
                // container ids they store. A lookup that throws stops Run before any change is
                // made.
                GetAllArgumentsFromDatabase();
                RemoveTask();
            }

            /// <summary>
            /// This function sets all data for the Task by task ID. 
            /// Get task workQueueId -> get cvdIds from this workQueueId -> get container id by cvdId
            /// </summary>
            public void GetAllArgumentsFromDatabase()
            {
                // Order matters: each step reads the value stored by the one before it.
                SetTaskWorkQueueId();
                SetWorkQueueCvdIds();
                SetCvdContainerIds();
            }

            
            /// <summary>
            /// Opens a new connection for each statement and disposes it when done. Results are
            /// materialized with ToList before the connection closes, then printed and returned.
            /// The update and delete steps also go through here, so their returned rows are printed
            /// too.
            /// </summary>
            public System.Collections.Generic.List<String[]> ExecuteQuery(String dbServer, String dbCatalog, String dbCommand)
            {
                using (var db = new Ralsalia.Server.Tools.Reports.SimpleDbAccess(dbServer, dbCatalog))
                {
                    db.OpenConnection();
                    System.Collections.Generic.List<String[]> results = db.ExecuteQuery(dbCommand).ToList();
                    printQueryResults(results);
                    return results;
                }
            }

            /// <summary>
            /// Writes each row on its own line with every value followed by ", ", so a row of "7"
            /// and "x" prints as "7, x, ".
            /// </summary>
            private void printQueryResults(System.Collections.Generic.List<String[]> results)
            {
                Console.WriteLine("Command Result:");
                Console.WriteLine("===============");
                foreach (String[] line in results)
                {
                    foreach (String word in line)
                    {
                        Console.Write(word + ", ");
                    }
                    Console.WriteLine();
                }
                Console.WriteLine();
            }

            private void SetTaskWorkQueueId()
            {
                var results = ExecuteQuery(ParsedArgs.Parameters.dbServer, ParsedArgs.Parameters.dbCatalog, GetCommandByDescription(SqlCommand.GetTaskWorkQueueId, ParsedArgs.Parameters.taskId));
                // The first returned row is dropped before counting, so the checks below see only
                // the remaining rows. This call throws if the query returned no rows at all.
                results.RemoveAt(0);

                // Only one remaining row with a non-empty first value is accepted. Zero rows,
                // several rows or an empty value each throw, and the work queue id is stored only
                // after these checks pass.
                if (results.Count > 1)
                {
                    throw new Exception("More then one WorkQueue");
                }
                if (results.Count < 1)
                {
                    throw new Exception("The task doesn't exist");
                }
                if (results.ElementAt(0)[0] == "")
                {
                    throw new Exception("The work queue doesn't exist");
                }
                ParsedArgs.Parameters.workQueueId = results.ElementAt(0)[0];
            }

            private String GetTaskWorkQueueIdCommand(String taskId)
            {
                return String.Format("SELECT [WorkQueueId] FROM [TaskInfo] WHERE [ID]={0} ", taskId);
            }

            private void SetWorkQueueCvdIds()
            {
                var results = ExecuteQuery(ParsedArgs.Parameters.dbServer, ParsedArgs.Parameters.dbCatalog, GetCommandByDescription(SqlCommand.GetWorkQueueCvdIds, ParsedArgs.Parameters.workQueueId));
                results.RemoveAt(0);
                // Keeps the first column of every remaining row. A queue with no pvd rows gives an
                // empty list, so no container lookups follow.
                ParsedArgs.Parameters.cvdIds = results.Select(raw => raw[0]).ToList();
            }

            private String GetWorkQueueCvdIdsCommand(String workQueueId)
            {
                return String.Format("SELECT [pvd_id] FROM [WorkQueue_Pvd] WHERE [workQueue_id]={0} ", workQueueId);
            }

            private void SetCvdContainerIds()
            {
                foreach (String cvdId in ParsedArgs.Parameters.cvdIds)
                {
                    var results = ExecuteQuery(ParsedArgs.Parameters.dbServer, ParsedArgs.Parameters.dbCatalog, GetCommandByDescription(SqlCommand.GetCvdContainerId, cvdId));
                    // Guards against empty results so a pvd without a container is skipped. Only
                    // the first remaining row's id is added for each pvd.
                    if (results != null && results.Count > 0)
                    {
                        results.RemoveAt(0);
                        if(results.Count > 0)
                            ParsedArgs.Parameters.containerIds.Add(results.ElementAt(0)[0]);
                    }
                }
            }

            private String GetCvdContainerIdCommand(String pvdId)
            {
                return String.Format("SELECT [ID] FROM [Container] WHERE [PvdId]={0} ", pvdId);
            }

            private void RemoveTask()
            {
                // Runs as three separate stages with no shared transaction: status first, then
                // containers, then the queue rows.
                UpdateTaskStatusCode();
                UpdateContainerState();
                DeleteWorkQueueTask(); // for both PVD and WorkQueue
            }

            /// <summary>
            /// Update task status to canceled, so the executor would know it not to work on this task.
            /// </summary>
            private void UpdateTaskStatusCode()
            {
                ExecuteQuery(ParsedArgs.Parameters.dbServer, ParsedArgs.Parameters.dbCatalog, GetCommandByDescription(SqlCommand.GetUpdateTaskStatusCode, ParsedArgs.Parameters.taskId));
            }

            private String GetUpdateTaskStatusCodeCommand(String taskId)
            {
                return String.Format("UPDATE [TaskInfo] SET [StatusCode]={0} WHERE [ID]={1}", Canceled, taskId);
            }


            /// <summary>
            /// Update container status to resumed for all containrs
            /// </summary>
            private void UpdateContainerState()
            {
                foreach (String containerId in ParsedArgs.Parameters.containerIds)
                {
                    // Empty ids are skipped here because GetCommandByDescription throws on any
                    // value that does not parse as a long.
                    if (containerId != "")
                    {
                        ExecuteQuery(ParsedArgs.Parameters.dbServer, ParsedArgs.Parameters.dbCatalog, GetCommandByDescription(SqlCommand.GetUpdateContainerState, containerId));
                    }
                }
            }
            
            private String GetUpdateContainerStateCommand(String containerId)
            {
                // The extra state condition limits the update to containers currently in the
                // AutoSuspending state; containers in any other state are left as they are.
                return String.Format("UPDATE [Container] SET [State]={0} WHERE [ID]={1} and state={2}", Resumed, containerId, AutoSuspending);
            }
            /// <summary>
            /// Delete the task from workQueue and workQueue_pvd table.
            /// This will prevent the TaskExcutor from resuming a cancled task.
            /// </summary>
            private void DeleteWorkQueueTask()
            {
                // Both deletes key on the same work queue id: the first removes the WorkQueue row
                // itself, the second its WorkQueue_Pvd links.
                ExecuteQuery(ParsedArgs.Parameters.dbServer, ParsedArgs.Parameters.dbCatalog, GetCommandByDescription(SqlCommand.GetDeleteWorkQueueTask, ParsedArgs.Parameters.workQueueId));
                ExecuteQuery(ParsedArgs.Parameters.dbServer, ParsedArgs.Parameters.dbCatalog, GetCommandByDescription(SqlCommand.GetDeleteWorkQueueByPvd, ParsedArgs.Parameters.workQueueId));
            }

            private String GetDeleteWorkQueueTaskCommand(String workQueueId)
            {
                return String.Format("DELETE FROM [WorkQueue] WHERE [ID]={0}", workQueueId);
            }

            private String GetDeleteWorkQueueByPvdCommand(String workQueueId)
            {
                return String.Format("DELETE FROM [WorkQueue_Pvd] WHERE [workQueue_id]={0}", workQueueId);
            }

            /// <summary>
            /// Turns a command kind and one id into SQL text, and logs that text before returning
            /// it.
            /// </summary>
            private String GetCommandByDescription(SqlCommand commandDescription , String param)
            {
                string sqlCmd = "";

                long numericParam;
                // The id is formatted straight into the SQL, so it must parse as a long. "42"
                // passes, while "", null or "4a" throw ArgumentException before any statement is
                // built.
                if (!long.TryParse(param, out numericParam))
                {
                    throw new ArgumentException("Expected a numeric id, got: " + param);
                }

                switch (commandDescription)
                {
                    case SqlCommand.GetCvdContainerId:
                        sqlCmd = GetCvdContainerIdCommand(param);
                        break;
                    case SqlCommand.GetDeleteWorkQueueByPvd:
                        sqlCmd = GetDeleteWorkQueueByPvdCommand(param);
                        break;
                    case SqlCommand.GetDeleteWorkQueueTask:
                        sqlCmd = GetDeleteWorkQueueTaskCommand(param);
                        break;
                    case SqlCommand.GetTaskWorkQueueId:
                        sqlCmd = GetTaskWorkQueueIdCommand(param);
                        break;
                    case SqlCommand.GetUpdateContainerState:
                        sqlCmd = GetUpdateContainerStateCommand(param);
                        break;
                    case SqlCommand.GetUpdateTaskStatusCode:
                        sqlCmd = GetUpdateTaskStatusCodeCommand(param);
                        break;
                    case SqlCommand.GetWorkQueueCvdIds:
                        sqlCmd = GetWorkQueueCvdIdsCommand(param);
                        break;
                    default:
                        break;
                }
                Console.WriteLine("Running command: " + sqlCmd);
                return sqlCmd;
            }
        }
    }
}
