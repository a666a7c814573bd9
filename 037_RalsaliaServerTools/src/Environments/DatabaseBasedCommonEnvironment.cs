using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Environments
{
	/// <summary>
	/// The database environment of a server-side program, as the tools see it.
	/// </summary>
	public class DatabaseBasedCommonEnvironment : DatabaseOnlyEnvironment
	{
		public DatabaseBasedCommonEnvironment(IDatabaseEnvironment databaseEnvironment)
			: base(databaseEnvironment)
		{
		}
	}
}
