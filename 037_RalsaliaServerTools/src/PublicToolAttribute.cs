namespace Ralsalia.Server.Tools
{
	/// <summary>
	/// Marks a tool that /help lists; /devhelp shows it under its category.
	/// </summary>
	public class PublicToolAttribute : ToolAttributeWithDescription
	{
		public PublicToolAttribute()
			: base(null, null)
		{
		}

		public PublicToolAttribute(string category, string description)
			: base(category, description)
		{
		}
	}
}
