/*
 * Sets up both ends of IPC remoting for the notifier. RegisterNotifier exposes a Notifier
 * singleton on the server port, and CreateNotifier returns a client proxy to it through the
 * matching URL.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Services;
using System.Security.Principal;

using Ralsalia.Common;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification
{
    public class Publisher
    {
        // The notifier object will be published by the GUI.
        public static void RegisterNotifier()
        {
            // authorizedGroup gets the name of the world SID, so any user account may connect to
            // the channel.
            var channelProperties = new Dictionary<string, string> {
                {"authorizedGroup", Desktop.T.Self.GetWellKnownSidUsername(WellKnownSidType.WorldSid)},
                {"portName", "MirageNotifyServer"},
                { "exclusiveAddressUse", "false" }
            };

            IChannel channel = Desktop.T.Self.CreateIpcChannel(channelProperties);

            Desktop.T.Self.ChannelServicesRegisterChannel(channel, true);

            // Singleton mode: one Notifier instance serves every client call.
            Desktop.T.Self.RemotingConfigurationRegisterWellKnownServiceType(
                typeof(Notifier),
                "MirageNotify",
                WellKnownObjectMode.Singleton);
        }

        public static INotifier CreateNotifier()
        {
            // Reuses the client channel if an earlier call registered it, because registering a
            // second channel with the same name throws.
            IChannel channel = ChannelServices.GetChannel("MirageNotifyClient");
            if (channel == null)
            {
                channel = new IpcClientChannel("MirageNotifyClient", null);
                ChannelServices.RegisterChannel(channel, true);
            }

            // The URL joins the server's portName and object URI. GetObject builds a proxy without
            // contacting the server, so an absent server shows up only at the first call.
            INotifier notifier = (INotifier)
                Activator.GetObject(typeof(INotifier), "ipc://MirageNotifyServer/MirageNotify");

            return notifier;
        }
    }
}
