using Ralsalia.Common.Events;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// The outcome of one of the management validations' checks: a refusal, with the minor code
    /// and parameters its fault or event carries and the CVD or device it is about. A check that
    /// passes gives no result (null).
    /// </summary>
    public class ManagementValidationsResult
    {
        public ManagementValidationsResult(ServerEventMinorCode minorCode, params string[] parameters)
        {
            MinorCode = minorCode;
            Parameters = parameters;
        }

        public ServerEventMinorCode MinorCode { get; private set; }

        public string[] Parameters { get; private set; }

        public long? CvdId { get; set; }

        public long? ContainerId { get; set; }
    }
}
