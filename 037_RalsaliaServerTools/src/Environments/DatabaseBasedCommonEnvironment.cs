namespace Ralsalia.Server.Common.Environments
{
	/// <summary>
	/// The common environment of a server-side program, as the tools see it: the server's common
	/// environment over the given database environment, registering no server (server id 0) and
	/// with no network environment.
	/// </summary>
	public class DatabaseBasedCommonEnvironment : ServerServiceCommonEnvironment
	{
		public DatabaseBasedCommonEnvironment(IDatabaseEnvironment databaseEnvironment)
			: base(databaseEnvironment, null, 0)
		{
		}
	}
}
