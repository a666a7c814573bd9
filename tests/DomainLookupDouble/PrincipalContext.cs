// Stands in, for the tests only, for the Windows domain that System.DirectoryServices.AccountManagement
// asks (Mono lacks the assembly): the domain knows none of the users the tests look up. Only the members
// the RVM logic's group lookup calls.
namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain,
        ApplicationDirectory
    }

    public enum IdentityType
    {
        SamAccountName,
        Name,
        UserPrincipalName,
        DistinguishedName,
        Sid,
        Guid
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        public object GetUnderlyingObject()
        {
            return null;
        }

        public Type GetUnderlyingObjectType()
        {
            return null;
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return null;
        }
    }
}
