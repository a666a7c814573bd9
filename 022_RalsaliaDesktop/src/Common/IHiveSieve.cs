using System.Collections.Generic;

namespace Ralsalia.Desktop.Common
{
	/// <summary>
	/// This object determines for certain hive keys and values if they should be selected on not.
	/// It's used to determine which values and keys are app related and should be left alone or
	/// not.
	/// </summary>
	public interface IHiveSieve
	{
		/// <summary>
		/// This predicate determines for specific key path if its in the not bring list or not
		/// </summary>
		/// <param name="keyPath">the key path</param>
		/// <returns>true if that key path must not be brought from layer, false otherwise</returns>
		bool ShouldNotBringKeyFromLayer(string keyPath);

		/// <summary>
		/// This predicate determines for specific value path if its in the not bring list or not
		/// </summary>
		/// <param name="keyPath">the key path</param>
		/// <param name="valueName">the value name</param>
		/// <returns>true if that value must not be brought from layer, false otherwise</returns>
		bool ShouldNotBringValueFromLayer(string keyPath, string valueName);

		/// <summary>
		/// This predicate determines for specific key path if its in the not override list or not
		/// </summary>
		/// <param name="keyPath">the key path</param>
		/// <returns>true if that key path must not be overridden by layer, false otherwise</returns>
		bool ShouldNotOverrideKeyByLayer(string keyPath);

		/// <summary>
		/// This predicate determines for specific value path if its in the not override list or not
		/// </summary>
		/// <param name="keyPath">the key path</param>
		/// <param name="valueName">the value name</param>
		/// <returns>true if that value must not be overridden by layer, false otherwise</returns>
		bool ShouldNotOverrideValueByLayer(string keyPath, string valueName);

        /// <summary>
        /// This predicate determines for specific key path if it's in the enforce list
        /// </summary>
        /// <param name="keyPath">the key path</param>
        /// <returns>True if that key needs to be always brought from layer, False otherwise</returns>
        bool ShouldEnforceKey(string keyPath);

        /// <summary>
        /// Returns an enumerable used to iterate all values that needs to be enforced in 
        /// the specified key path.
        /// </summary>
        /// <param name="keyPath">The key path</param>
        /// <returns>An valid enumerator if someone wants to iterate the values to be enforced. Empty enumrator otherwise.</returns>
        IEnumerable<string> ValuesToEnforce(string keyPath);

		/// <summary>
		/// This predicate determines for specific key path if its in the "don't delete this key without base pair" list
		/// </summary>
		/// <param name="keyPath">the key path</param>
		/// <returns>true if the key path instructs not to delete the key without its base pair in base, false otherwise</returns>
		bool ShouldNotDeleteKeyWithoutBase(string keyPath);

		/// <summary>
		/// This predicate determines for specific value path if its in the "don't delete this value without base pair" list
		/// </summary>
		/// <param name="keyPath">the key path</param>
		/// <param name="valueName">the value name</param>
		/// <returns>true if the value path instructs not to delete the value without its base pair in base, false otherwise</returns>
		bool ShouldNotDeleteValueWithoutBase(string keyPath, string valueName);

		/// <summary>
		/// This method returns the key paths which don't contain regular expressions, each with its value names. These keys might not exist on system,
		/// hence it may be needed to create them
		/// </summary>
		/// <returns>A dictionary of key paths to their value names</returns>
		Dictionary<string, HashSet<string>> GetNonRegexValues();

		/// <summary>
		/// This method returns the list of enforce key paths which doesn't contain regular expressions. 
        /// These values needs to be always brought from layer to user registry under these key paths
		/// </summary>
		/// <returns>An enumerable of all the key paths</returns>
        IEnumerable<string> GetNonRegexKeys();

		/// <summary>
		/// This method executed by the TEE to add its apps rules to the apps cleaning rules.
		/// </summary>
		void AddAppWithoutBaseRulesToSieve();
	}
}
