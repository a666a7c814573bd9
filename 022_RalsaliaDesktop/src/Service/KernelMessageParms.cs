namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// One kernel request and its reply, passed between the IKernelMediator Get and Set calls.
    /// </summary>
    public struct KernelMessageParms
    {
    }
}
