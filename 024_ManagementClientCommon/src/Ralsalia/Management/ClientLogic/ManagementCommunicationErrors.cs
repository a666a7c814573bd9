/*
 * Classifies an exception as a communication failure by testing its runtime type against five
 * network and remoting exception types.
 */
using System;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.ServiceModel;

namespace Ralsalia.Management.ClientLogic
{
    /// <summary>
    /// Gets information about communication exceptions
    /// </summary>
    public class ManagementCommunicationErrors
    {
        public static bool IsCommunicationError(Exception e)
        {
            // Subclasses match too, and a null argument fails every is test, so it returns false.
            return e is EndpointNotFoundException || e is RemotingException || e is CommunicationException || e is TimeoutException || e is SocketException;
        }
    }
}
