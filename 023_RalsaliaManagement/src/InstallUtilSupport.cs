/*
 * Lets installer tooling register the snap-in through SnapInInstaller, adding nothing.
 */
using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.ManagementConsole;

namespace Ralsalia.Management
{
    [RunInstaller(true)]
    public class InstallUtilSupport : SnapInInstaller
    {
    }
}
