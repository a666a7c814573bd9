using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.BackRunner.Drivers
{
    /// <summary>
    /// The signature that identifies a driver package by its INF file, so the same driver is
    /// kept once in the driver library however often it is imported.
    /// </summary>
    public interface IInfSignatureCalc
    {
        Signature CalculateSignature(string infPath);
    }
}
