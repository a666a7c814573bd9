/*
 * Describes one reporting catalog entry: its name, path, identity, description, authorship, and
 * modification and execution dates.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
	[Serializable]
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2240:ImplementISerializableCorrectly")]
	public class ReportingCatalogItem
	{
		/// <summary>
		/// Sets only Name and Path; the other properties stay null, false or DateTime.MinValue
		/// until assigned, and there is no parameterless constructor.
		/// </summary>
		public ReportingCatalogItem(string name, string path)
		{
			Name = name;
			Path = path;
		}

		public string Id { get; set; }
		public bool IsPackagedReport { get; set; }
		public string Description { get; set; }
		public string Path { get; set; }
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string ModifiedBy { get; set; }
		public string CreatedBy { get; set; }
		public DateTime ModifiedDate { get; set; }
		public DateTime ExecutionDate { get; set; }
	}
}
