namespace Ralsalia.Desktop.Service.WinPE
{
    /// <summary>
    /// Pre-boot variant: no user works on the machine, so nothing is throttled.
    /// </summary>
    public class ThrottlerAlloy : NullThrottler
    {
    }
}
