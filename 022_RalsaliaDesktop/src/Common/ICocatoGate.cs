/*
 * Session-bound WCF contract named CocatoGate that offers a pre-capture and a post-capture call
 * for a mount point and uses ICocatoCaptureCallback to send log messages back over the same
 * session.
 */
using System;
using System.ServiceModel;

namespace Ralsalia.Desktop.Common
{
    [ServiceContract(Name = "CocatoGate",
	                 Namespace = "Ralsalia.Desktop.Service",
                     SessionMode = SessionMode.Required,
                     CallbackContract = typeof(ICocatoCaptureCallback))]
    public interface ICocatoGate
    {
        [OperationContract]
        void PreCocatoCapture(String mountPoint);

        [OperationContract]
        void PostCocatoCapture(String mountPoint);
    }
}
