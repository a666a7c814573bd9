/*
 * Declares setters for a container id, user profile, user name, and user and computer group
 * strings. Alongside them sit two ways to produce ContainerCharacteristics, one named for using a
 * cached result, and a UserDrawer accessor.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public interface IContainerCharacteristicsFetcher
    {
        void SetContainerId(long containerId);
        void SetUserProfile(UserProfile profile);
        void SetUserName(string userName);
        void SetUserGroups(string userGroups);
        void SetComputerGroups(string computerGroups);
        ContainerCharacteristics FetchCharacteristics();
        ContainerCharacteristics FetchCharacteristicsUseCached();
        IUserDrawer UserDrawer { get; }
    }
}
