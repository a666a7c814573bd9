namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// One entry of a macro dictionary (macroDictionary.xml).
    /// </summary>
    public class MacroExpansion
    {
        public string Name { get; set; }

        public string[] Values { get; set; }
    }
}
