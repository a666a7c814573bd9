namespace Ralsalia.Server.Tools.Database
{
	/// <summary>
	/// Turns a column's stored value into readable text (an enum code into its name).
	/// </summary>
	public interface IParser
	{
		string Parse(string s);
	}
}
