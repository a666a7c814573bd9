namespace Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis
{
	/// <summary>
	/// Gives each distinct key a number, so an entry can keep the number instead of the key.
	/// </summary>
	public interface ILookupTable<T>
	{
		int Insert(T key);

		int GetValue(T key);

		T GetKey(int value);
	}
}
