using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// A row of the SubTransaction table of a database export, joined to its transaction, CVD and
	/// base image (BiID -1 when it has none).
	/// </summary>
	public class SubTransactionEx : Ralsalia.Server.Common.Entities.SubTransaction
	{
		public TransactionId TransactionId { get; set; }

		public int BiID { get; set; }

		public DataTransactionEx Transaction { get; set; }

		public PvdEx Pvd { get; set; }
	}
}
