using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Common.Win32Interop
{
    /// <summary>
    /// Structures and enums of the Windows peer-to-peer grouping and graphing API (p2p.dll,
    /// p2pgraph.dll), laid out as the Windows SDK declares them.
    /// </summary>
    public static class PeerNative
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct PeerVersionData
        {
            public ushort wVersion;
            public ushort wHighestVersion;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PeerGroupProperties
        {
            public int dwSize;
            public int dwFlags;
            public string pwzCloud;
            public string pwzClassifier;
            public string pwzGroupPeerName;
            public string pwzCreatorPeerName;
            public string pwzFriendlyName;
            public string pwzComment;
            public uint ulMemberDataLifetime;
            public uint ulPresenceLifetime;
            public int dwAuthenticationSchemes;
            public string pwzGroupPassword;
            public int groupPasswordRole;
        }

        [Flags]
        public enum PeerGroupStatus
        {
            Listening = 0x0001,
            HasConnections = 0x0002
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PeerGraphProperties
        {
            public int dwSize;
            public int dwFlags;
            public int dwScope;
            public int dwMaxRecordSize;
            public string pwzGraphId;
            public string pwzCreatorId;
            public string pwzFriendlyName;
            public string pwzComment;
            public uint ulPresenceLifetime;
            public uint cPresenceMax;
        }

        public enum PeerGraphScope
        {
            Any = 0,
            Global = 1,
            SiteLocal = 2,
            LinkLocal = 3,
            Loopback = 4
        }

        [Flags]
        public enum PeerGraphStatus
        {
            Listening = 0x0001,
            HasConnections = 0x0002,
            Synchronized = 0x0004
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PeerNodeInfo
        {
            public int dwSize;
            public ulong ullNodeId;
            public string pwzPeerId;
            public uint cAddresses;
            public IntPtr pAddresses;
            public string pwzAttributes;
        }
    }
}
