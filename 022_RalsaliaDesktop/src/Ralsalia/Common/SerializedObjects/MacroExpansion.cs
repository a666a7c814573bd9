namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// One entry of a macro dictionary (macroDictionary.xml).
    /// </summary>
    public class MacroExpansion
    {
    }
}
