using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Reflection;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Tasks;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Management.Server;
using Ralsalia.Server.Common.Management.Server.BackRunner;
using Ralsalia.Server.Tools.Database;
using TasksSerializableState = Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;

namespace Ralsalia.Server.Tools.Installation
{
	/// <summary>
	/// Executes a manual schema change to the Server DB to adjust secondary schema change scripts in Mirage 2.1
	/// </summary>
	public partial class ServerUpgrade20ToLatest
	{
		/// <summary>
		/// Maps an upgrade version to the method that performs it; being sorted, enumeration yields
		/// versions in ascending order.
		/// </summary>
		private static readonly SortedDictionary<int, MethodInfo> upgradeActions = new SortedDictionary<int, MethodInfo>();

		/// <summary>
		/// Automatically locates SQL upgrade commands using reflections
		/// </summary>
		[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
		public class SqlUpgradeCommand : Attribute
		{
			/// <summary>
			/// Locate all upgrade commands to data
			/// </summary>
			/// <param name="sequenceNum">the sequence is used to extract the right version number (sequence index started with 0)</param>
			public SqlUpgradeCommand(int sequenceNum)
			{
				SequenceNum = sequenceNum;
			}

			private int SequenceNum { get; set; }

			/// <summary>
			/// The version is 51 + SequenceNum
			/// </summary>
			public int Version
			{
				get
				{
					// Sequence 0 maps to version 51, so sequence 3 gives version 54.
					return 51 + SequenceNum;
				}
			}
		}

		private static AssignDeviceWorkTask.SerializableState ParseState(string serializedState)
		{
			var assignDeviceState = new AssignDeviceWorkTask.SerializableState();

			// Expects at least six ';'-separated fields; fewer throws IndexOutOfRangeException,
			// and a malformed CVD, container or state field throws.
			string[] stateDataArray = serializedState.Split(';');
			assignDeviceState.CvdId = PvdId.Parse(stateDataArray[0]);
			assignDeviceState.ContainerId = ContainerId.Parse(stateDataArray[1]);
			// Both identifiers start as copies of the invalid identifier; an empty third or fourth
			// field leaves that part of the image identifier unset.
			assignDeviceState.LayerIdentifier = new ImageIdentifier(0, ImageVersion.ZeroVersion);
			assignDeviceState.BiIdentifier = new ImageIdentifier(0, ImageVersion.ZeroVersion);
			if (!String.IsNullOrEmpty(stateDataArray[2]))
			{
				assignDeviceState.BiIdentifier.ID = int.Parse(stateDataArray[2]);
			}

			if (!String.IsNullOrEmpty(stateDataArray[3]))
			{
				assignDeviceState.BiIdentifier.Version = ImageVersion.Parse(stateDataArray[3]);
			}

			// A task id that fails to parse is stored as null rather than aborting the whole
			// upgrade.
			try
			{
				assignDeviceState.Id = TaskId.Parse(stateDataArray[4]);
			}
			catch (FormatException)
			{
				assignDeviceState.Id = null;
			}

			// The sixth field is cast to the enum without a range check, so any integer is
			// accepted.
			assignDeviceState.CurrentState = (AssignDeviceWorkTask.State)int.Parse(stateDataArray[5]);

			return assignDeviceState;
		}

		/// <summary>
		/// Get the constraint used to limit the default value on a column
		/// </summary>
		/// <param name="connection">A valid, opened connection</param>
		/// <param name="table">Name of the table</param>
		/// <returns>the name of the constraints in the table</returns>
		private static IList<string> GetDefaultConstraints(SqlConnection connection, string table)
		{
			string query = "SELECT name FROM sys.default_constraints WHERE parent_object_id = object_id(@table)";
			IList<string> names = new List<string>();
			using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter())
			{
				sqlDataAdapter.SelectCommand = connection.CreateSqlCommand(query);
				// A null table name is sent as DBNull, so object_id yields NULL and no constraint
				// names are returned.
				sqlDataAdapter.SelectCommand.Parameters.AddWithValue("@table", (object)table ?? DBNull.Value);
				DataSet daData = sqlDataAdapter.ExecuteDataSetQuery(false);
				foreach (DataRow dataRow in daData.Tables[0].Rows)
					names.Add(dataRow["name"].ToString());
			}

			return names;
		}

		private static void UpgradeMoveCvdTaskToVersion42(SqlConnection connection)
		{
			string query = string.Format("SELECT ID, Task FROM WorkQueue WHERE Type = {0}", (int)WorkTasks.MoveCvdTask);
			using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter())
			{
				sqlDataAdapter.SelectCommand = connection.CreateSqlCommand(query);
				DataSet daData = sqlDataAdapter.ExecuteDataSetQuery(false);
				// The builder attaches itself to the adapter and generates the UPDATE command that
				// the Update call below needs; the SELECT must include the ID key for that to
				// work.
				new SqlCommandBuilder(sqlDataAdapter);
				foreach (DataRow dataRow in daData.Tables[0].Rows)
				{
					TasksSerializableState.MoveCvdSerializableState task = new TasksSerializableState.TaskSerializedStateToLatestUpgrader().SafeDeserializeMoveCvdFromPreviousVersion(dataRow["Task"].ToString());
					// Only aborted move tasks are reset to the file-system setup state; all other
					// rows stay unchanged and produce no update.
					if (task.state == TaskState.ABORTED)
					{
						task.state = TaskState.ProvisionFileSystemSetup;
						dataRow["Task"] = task.Serialize();
					}
				}

				// Writes back only the rows whose Task column was modified.
				sqlDataAdapter.Update(daData);
			}
		}

		/// <summary>
		/// Updates the policy image to the Horizon View configuration if it matches the older one.
		/// Set the policy interval to every 24 hours.
		/// </summary>
		/// <param name="updates">The policies image to update</param>
		/// <param name="id">The id of the policy image </param>
		/// <param name="policyImage">The policy image to test against the Horizon View configuration</param>
		private static void UpdateViewPolicyIfNeeded(IDictionary<int, byte[]> updates, int id, byte[] policyImage)
		{
			DesktopPolicy desktopPolicy = DeserializeDesktopPolicy(policyImage);
			// Policies without a configuration are left out of the updates map entirely.
			if (desktopPolicy.Configuration == null || desktopPolicy.Configuration.Config == null)
			{
				return;
			}

			if (ConfigUtils.MatchesConfigurationSet(desktopPolicy.Configuration.Config, Constants.HorizonViewPolicyConfiguration_423))
			{
				desktopPolicy.Configuration.Config = UpdateConfigForHorizonView(desktopPolicy);
				// 24 * 60 * 60 * 1000 = 86,400,000 ms, i.e. one day.
				desktopPolicy.Configuration.UploadChangesIntervalMs = 24 * 60 * 60 * 1000;
				// Only policies that match the older set are added, keyed by id; an existing entry
				// for the same id is overwritten.
				updates[id] = SerializeDesktopPolicy(desktopPolicy);
			}
		}

		private static ConfigurationType[] UpdateConfigForHorizonView(DesktopPolicy desktopPolicy)
		{
			IDictionary<string, string> updatedConfig = ConfigUtils.ToConfigEntryMap(desktopPolicy.Configuration.Config);
			ConfigUtils.ConditionalConfigMerge(updatedConfig, Constants.HorizonViewPolicyConfiguration, true);

			return ConfigUtils.ToConfigTypeArray(updatedConfig);
		}

		private static DesktopPolicy DeserializeDesktopPolicy(byte[] policyImage)
		{
			StreamReader streamReader = new StreamReader(new MemoryStream(policyImage));
			return XmlUtils.XmlDeserializeObject<DesktopPolicy>(streamReader);
		}

		private static byte[] SerializeDesktopPolicy(DesktopPolicy desktopPolicy)
		{
			MemoryStream memoryStream = new MemoryStream();
			// The writer is not flushed or disposed here, so the returned bytes depend on the
			// serializer flushing it.
			StreamWriter writer = new StreamWriter(memoryStream);
			XmlUtils.XmlSerializeObject(desktopPolicy, writer);
			return memoryStream.ToArray();
		}
	}
}
