/*
 * WCF callback through which the service sends log text one-way, without waiting for a reply.
 */
using System;
using System.ServiceModel;

namespace Ralsalia.Desktop.Common
{
    public interface ICocatoCaptureCallback
    {
        [OperationContract(IsOneWay = true)]
        void LogMessage(String msg);
    }
}
