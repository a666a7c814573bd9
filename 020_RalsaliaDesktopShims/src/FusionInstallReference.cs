namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// One install reference of a global assembly cache assembly, as kept in the fusion database:
    /// the scheme GUID (without braces), the identifier and the non-canonical data.
    /// </summary>
    public class FusionInstallReference
    {
        public string GuidScheme { get; set; }
        public string Identifier { get; set; }
        public string NonCannonicalData { get; set; }

        /// <summary>
        /// Names all three fields, so two references compare equal as strings only when they are
        /// the same reference.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{{Scheme: {0}, Id: {1}, Data: {2}}}", GuidScheme, Identifier, NonCannonicalData);
        }
    }
}
