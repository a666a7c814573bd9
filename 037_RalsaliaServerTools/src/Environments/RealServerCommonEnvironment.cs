using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Time;

namespace Ralsalia.Server.Common.Environments
{
	/// <summary>
	/// The common environment the server tools run in: the database environment, the real clock
	/// and the SIS2 file system (null where the tool does not reach SIS2).
	/// </summary>
	public class RealServerCommonEnvironment : DatabaseBasedCommonEnvironment
	{
		private readonly ITimeService timeService = new RealTimeService();
		private readonly IBatchFileSystem sis2FileSystem;

		public RealServerCommonEnvironment(IDatabaseEnvironment databaseEnvironment, IBatchFileSystem sis2FileSystem)
			: base(databaseEnvironment)
		{
			this.sis2FileSystem = sis2FileSystem;
		}

		public override ITimeService TimeService
		{
			get { return timeService; }
		}

		public override IBatchFileSystem Sis2FileSystem
		{
			get { return sis2FileSystem; }
		}
	}
}
