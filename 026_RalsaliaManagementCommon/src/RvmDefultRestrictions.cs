namespace Ralsalia.Management.Common
{
    /// <summary>
    /// The RVM restriction the server starts with: the settings' own defaults under a name.
    /// A new object on every call, since callers change what they get.
    /// </summary>
    public static class RvmDefultRestrictions
    {
        public static RvmRestriction DefultRestrictions
        {
            get { return new RvmRestriction { Name = "Default" }; }
        }
    }
}
