/*
 * WCF endpoint that forwards pre- and post-capture calls to a CocatoLayerCapture and writes a
 * major log entry before each. Any exception is logged and rethrown as FaultException<Exception>,
 * with the original exception as detail and a fixed reason text, so the client receives a fault.
 */
namespace Ralsalia.Desktop.Service
{
    using System;
    using System.ServiceModel;
    using Ralsalia.Common.Logger;
    using common = Ralsalia.Desktop.Common;

    /// <summary>
    /// PerSession gives each client session its own CocatoGate. Pre and Post calls made on one
    /// session therefore reach the same CocatoLayerCapture instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class CocatoGate : common.ICocatoGate
    {
        private readonly CocatoLayerCapture recordingOperation = new CocatoLayerCapture();
        private readonly ILogger logger = LogFactory.GetLogger(typeof(CocatoGate));

        public void PreCocatoCapture(string mountPoint)
        {
            try
            {
                LogBook.LogMajorInfo("RecordPreLayer");
                this.recordingOperation.PreCocatoCapture(mountPoint);
            }
            catch (Exception exp)
            {
                logger.ErrorFormat("failed to call PreCocatoCapture, exception: {0}", exp);
                throw new FaultException<Exception>(exp, "Pre cocato recording failed");
            }
        }

        public void PostCocatoCapture(string mountPoint)
        {
            try
            {
                LogBook.LogMajorInfo("RecordPostLayer");
                this.recordingOperation.PostCocatoCapture(mountPoint);
            }
            catch (Exception exp)
            {
                logger.ErrorFormat("failed to call PostCocatoCapture, exception: {0}", exp);
                throw new FaultException<Exception>(exp, "Post cocato recording failed");
            }
        }
    }
}
