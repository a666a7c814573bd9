using System.Collections.Generic;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Tools.Analysis
{
	/// <summary>
	/// A row of the DataTransaction table of a database export, with the sub-transactions that
	/// name it as their transaction.
	/// </summary>
	public class DataTransactionEx : DataTransaction
	{
		private readonly List<SubTransactionEx> subtransactions = new List<SubTransactionEx>();

		public int BaseImageId { get; set; }

		public new PvdEx Pvd { get; set; }

		public List<SubTransactionEx> Subtransactions
		{
			get { return subtransactions; }
		}
	}
}
