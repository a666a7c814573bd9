/*
 * Declares a single factory method that returns an IUsmtImporter.
 */
namespace Ralsalia.Server.Common.Stores
{
    using Management.Server.Server.Modules;

    public interface IUsmtVersionDetector
    {
        IUsmtImporter CreateUsmtImporter();
    }
}
