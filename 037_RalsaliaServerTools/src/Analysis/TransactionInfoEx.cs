using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// A row of the Transactions table of a database export.
	/// </summary>
	public class TransactionInfoEx : TransactionInfo
	{
	}
}
