namespace Web.Common
{
  public interface IUserPreferenceService
  {
	/// <summary>
	/// Get the value of a specific preference, which is stored in the cookie with a specific name
	/// </summary>
	/// <typeparam name="T">desired return type</typeparam>
	/// <param name="paramName">name of the wanted parameter</param>
	/// <param name="defaultValue">default value of the parameter</param>
	string GetUserPreferenceParam<T>(string paramName, T defaultValue);

	/// <summary>
	/// Set a new value of a specific preference, which is stored in the cookie with a specific name
	/// </summary>
	/// <param name="paramName">name of the wanted parameter</param>
	/// <param name="value">The new value of the parameter</param>
	void SetUserPreferenceParam(string paramName, string value);

	/// <summary>
	/// Check if the key passed is supported by the UserPreferenceService
	/// </summary>
	bool IsPreferenceKeySupported(string key);
  }
}
