using System.Collections.Generic;

namespace Web.Common
{
  public interface IWebConfigSettingsService
  {
	/// <summary>
	/// Returns a dictionary of all the app settings
	/// </summary>
	IDictionary<string, string> GetAllSettings();
	/// <summary>
	/// Gets the generic setting from the config
	/// </summary>
	/// <typeparam name="T">desired return type</typeparam>
	/// <param name="key">the parameter name</param>
	/// <param name="type"> type of the config(config/Web.Config or configuration)</param>
	T GetSetting<T>(string key, SettingType type = SettingType.WebConfig);

	/// <summary>
	/// Returns the parameter named paramName if it exists, else returns defaultValue.
	/// </summary>
	/// <typeparam name="T">desired return type</typeparam>
	/// <param name="paramName">name of the wanted parameter</param>
	/// <param name="defaultValue">default value of the parameter</param>
	string GetManagementConfigParam<T>(string paramName, T defaultValue);
	/// <summary>
	/// return true if the server support net create provision package from management web.
	/// </summary>
	bool IsServerSupportNetCreateProvisionPackage();
  }
}
