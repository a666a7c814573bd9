namespace Ralsalia.Management.ClientLogic.Presentation
{
    using global::Management.ClientCommon;

    /// <summary>
    /// Empty: all of its behaviour comes from IInitSubviewStrategy.
    /// </summary>
    public class InitSubViewStrategy : IInitSubviewStrategy
    {
    }
}
