
namespace Ralsalia.Desktop.Configurator
{
    /// <summary>
    /// This struct contains all the result data item from an applied registry search.
    /// </summary>
    public struct RegistrySearchResultStruct
    {
        /// <summary>
        /// The full path of found result.
        /// </summary>
        public string fullPath;

        /// <summary>
        /// The result type.
        /// </summary>
        public RegistryType type;

        /// <summary>
        /// The result name.
        /// </summary>
        public string valueName;

        /// <summary>
        /// Constructing a registry search result struct.
        /// </summary>
        /// <param name="resultPath">The full path of the result.</param>
        /// <param name="resultType">The result type.</param>
        public RegistrySearchResultStruct(string resultPath, RegistryType resultType)
        {
            fullPath = resultPath;
            type = resultType;
            valueName = null;
        }


        /// <summary>
        /// Constructing a registry search result struct.
        /// </summary>
        /// <param name="resultPath">The full path of the result.</param>
        /// <param name="resultType">The result type.</param>
        /// <param name="value">The value associated with the result.</param>
        public RegistrySearchResultStruct(string resultPath, RegistryType resultType, string value)
        {
            fullPath = resultPath;
            type = resultType;
            valueName = value;
        }
    }
}
