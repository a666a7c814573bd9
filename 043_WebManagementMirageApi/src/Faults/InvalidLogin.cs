/*
 * Fault detail for a failed login, carrying only the message text its creator supplies.
 */
using DocAttributes;
using System.Runtime.Serialization;

namespace Web.Management.MirageApi.Faults
{
    [DataContract(Namespace = "evteto.mirage.mit.faults")]
    [Fault]
    public class InvalidLogin : MethodFault
    {
        public InvalidLogin(string message) : base(message)
        {
        }
    }
}
