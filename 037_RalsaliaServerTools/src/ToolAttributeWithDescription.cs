using System;

namespace Ralsalia.Server.Tools
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public abstract class ToolAttributeWithDescription : Attribute
	{
		private readonly string category;
		private readonly string description;

		protected ToolAttributeWithDescription(string category, string description)
		{
			this.category = category;
			this.description = description;
		}

		public string Category {get { return category;}}
		public string Description {get { return description;}}
	}
}
