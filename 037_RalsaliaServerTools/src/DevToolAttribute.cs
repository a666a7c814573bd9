namespace Ralsalia.Server.Tools
{
	/// <summary>
	/// Marks a developer tool: only /devhelp lists it, under its category.
	/// </summary>
	public class DevToolAttribute : ToolAttributeWithDescription
	{
		public DevToolAttribute(string category, string description)
			: base(category, description)
		{
		}
	}
}
