/*
 * Decides whether a device may authenticate, using its characteristics, authentication info and
 * agent details, and returns the outcome as a Result.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.DataStructures;

namespace Ralsalia.Server.Common.Server
{
    public interface IDeviceAuthenticator
    {
        Result Authenticate(ContainerCharacteristics characteristics, ContainerAuthenticationInfo authenticationInfo, AgentInformation agentInfo);
    }
}
