namespace Ralsalia.Server.Tools.MassOperation
{
    using System.IO;
    using Ralsalia.Management.Common;

    /// <summary>
    /// The work of one mass operation tool over the rows of its input CSV; returns the tool's exit
    /// code.
    /// </summary>
    public interface IMassOperation
    {
        int InvokeOperations(IAdminApi adminApi, MassOperationParameters parameters, TextWriter outStream, TextWriter errorStream);
    }
}
