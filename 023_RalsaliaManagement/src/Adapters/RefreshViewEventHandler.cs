/*
 * Declares a handler signature taking a source object and an MMC AsyncStatus.
 */
using System;
using Microsoft.ManagementConsole;

namespace Ralsalia.Management.Adapters
{
    public delegate void RefreshViewEventHandler(Object source, AsyncStatus status);
}
