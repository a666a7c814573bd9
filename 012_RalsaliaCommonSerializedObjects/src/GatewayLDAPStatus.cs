/*
 * A two-state switch for the gateway LDAP setting: Off at 0, On at 1.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum GatewayLDAPStatus
    {
        Off = 0,
        On = 1
    }
}
