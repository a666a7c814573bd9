using System.Data;
using System.Data.SqlClient;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Tools.Database;

namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>
    /// Converts queued work tasks saved by older versions into the current form.
    /// </summary>
    public static class TasksUpgrader
    {
        /// <summary>
        /// Rewrites the saved state of every queued remove-CVD task in the 4.0 form.
        /// </summary>
        public static bool UpgradeRemoveCvdTasks(SqlConnection connection)
        {
            using (var sqlDataAdapter = new SqlDataAdapter())
            {
                sqlDataAdapter.SelectCommand = connection.CreateSqlCommand("SELECT ID, Task FROM WorkQueue WHERE Type = @type");
                sqlDataAdapter.SelectCommand.Parameters.AddWithValue("@type", (int)WorkTasks.RemoveCvdTask);
                DataSet data = sqlDataAdapter.ExecuteDataSetQuery(false);
                if (data == null)
                {
                    return false;
                }
                new SqlCommandBuilder(sqlDataAdapter);
                var upgrader = new TaskSerializedStateToLatestUpgrader();
                foreach (DataRow row in data.Tables[0].Rows)
                {
                    row["Task"] = upgrader.SafeDeserializeRemoveCvdFromPreviousVersion(row["Task"].ToString()).Serialize();
                }
                sqlDataAdapter.Update(data);
            }
            return true;
        }
    }
}
