using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Statistics;

namespace Ralsalia.Server.Common.Environments
{
	/// <summary>
	/// The common environment of a server-side program, as the tools see it: the server's common
	/// environment over the given database environment, registering no server (server id 0) and
	/// with no network environment. The tools work on a volume offline: they count nothing into its
	/// statistics, and a failed write of theirs marks no volume malfunctioned.
	/// </summary>
	public class DatabaseBasedCommonEnvironment : ServerServiceCommonEnvironment
	{
		public DatabaseBasedCommonEnvironment(IDatabaseEnvironment databaseEnvironment)
			: base(databaseEnvironment, null, 0)
		{
		}

		public override IDedupVolumeStat GetDedupVolumeStat(Volume volume)
		{
			return new DummyDedupVolumeStat();
		}

		public override IFileSystemErrorHandler FileSystemErrorHandler
		{
			get { return new EmptyFileSystemErrorHandler(); }
		}
	}
}
