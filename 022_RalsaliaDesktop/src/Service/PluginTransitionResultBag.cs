namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The results the plug-ins give back from an incremental upgrade.
    /// </summary>
    public class PluginTransitionResultBag
    {
    }
}
