/*
 * Single-call contract that switches Mongo on or off; no argument chooses which.
 */
namespace Ralsalia.Server.Common.Management.Server.Services
{
    public interface IMongoEnabler
    {
        void EnableDisableMongo();
    }
}
