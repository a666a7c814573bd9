using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Logging;

namespace Ralsalia.Server.Common.Environments
{
	/// <summary>
	/// The common environment of a single server. Built with no arguments it reaches the database
	/// named by the configuration only when a query runs, and has no SIS2 file system.
	/// </summary>
	public class NonClusteredServerCommonEnvironment : RealServerCommonEnvironment
	{
		private const string ToolsEventLoggerName = "ToolsEventLogger";

		public NonClusteredServerCommonEnvironment()
			: this(CreateDatabaseEnvironment(new ServerStorage(new BasicEventLogger(EventSource.Tools, ToolsEventLoggerName))), null)
		{
		}

		public NonClusteredServerCommonEnvironment(IDatabaseEnvironment databaseEnvironment, IBatchFileSystem sis2FileSystem)
			: base(databaseEnvironment, sis2FileSystem)
		{
		}

		/// <summary>
		/// A database environment over the given storage whose events are the tools' events.
		/// </summary>
		public static IDatabaseEnvironment CreateDatabaseEnvironment(IStorage storage)
		{
			return new DatabaseOnlyEnvironment(storage, EventSource.Tools, ToolsEventLoggerName);
		}
	}
}
