/*
 * Defines a volume's mount state, its kind (Regular, System or Service) and a user state from
 * Accepting to Ready, each with fixed values from 0.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    public enum VolumeState
    {
        Mounted = 0,
        Unmounted = 1,
        Malfunctioned = 2,
        Removing = 3,
        ForceRemoving = 4
    }


    [Serializable]
    public enum VolumeType
    {
        Regular = 0,
        System = 1,
        Service = 2,
    }

    [Serializable]
    public enum VolumeUserState
    {
        Accepting = 0,
        Blocked = 1,
        Imported = 2,
        Ready = 3
    }
}
