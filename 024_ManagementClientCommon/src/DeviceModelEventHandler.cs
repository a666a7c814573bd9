/*
 * Callback signature that hands each handler the IManagementApi instance to work with.
 */
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    public delegate void DeviceModelEventHandler(IManagementApi api);
}
