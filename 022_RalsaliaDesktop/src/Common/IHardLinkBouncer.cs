/*
 * Detects hard-link slave paths and resolves their group master, either from the slave path or
 * from a volume letter and index.
 */
using System;

namespace Ralsalia.Desktop.Common
{
    public interface IHardLinkBouncer
    {
        Boolean IsHardLinkSlave(String path);
        String GetHardLinkGroupMaster(char volume, Int64 index);
        String GetHardLinkGroupMaster(String slavePath);
    }
}
