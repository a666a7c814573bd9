/*
 * Exposes the protected Channel of a duplex WCF client whose endpoint settings come from the named
 * configuration entry.
 */
using System.ServiceModel;

namespace Ralsalia.Desktop.Common {
    public class TimeMachineInnerProxy : ClientBase<ITimeMachine> {
        public TimeMachineInnerProxy(InstanceContext context) : base(context, "Ralsalia.Desktop.Common.ITimeMachine") {}
        
        public ITimeMachine BaseChannel { get { return Channel; } }

    }
}
