/*
 * Installs a process-wide server certificate check that lasts until Dispose: certificates for the
 * given request go to the supplied callback, and all others go to the callback installed before,
 * or, if there was none, pass only when there are no SSL policy errors.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;

namespace Web.Management.Controllers.Rvm.Admin {
    
    public class ServerCertificateValidationScope  : IDisposable {
        
        private readonly RemoteCertificateValidationCallback callback;
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ServerCertificateValidationScope(object request, RemoteCertificateValidationCallback otherCallback) {
            RemoteCertificateValidationCallback previous = ServicePointManager.ServerCertificateValidationCallback;
            callback = (sender, certificate, chain, errors) => {
                // The sender is compared by reference, so only that exact request object gets the
                // supplied callback.
                if (sender == request) {
                    return otherCallback(sender, certificate, chain, errors);
                }
                return previous == null ? errors == SslPolicyErrors.None : previous(sender, certificate, chain, errors);
            };
            // This adds a delegate to the global one instead of replacing it, so Dispose can
            // remove just this entry.
            ServicePointManager.ServerCertificateValidationCallback += callback;
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose() {
            ServicePointManager.ServerCertificateValidationCallback -= callback;
        }
    }
}
