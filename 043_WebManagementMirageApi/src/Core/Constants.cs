/*
 * Shared constants: the XML namespaces used by this API's data contracts, and a default page size
 * of 200.
 */
namespace Web.Management.MirageApi.Core
{
    public static class Constants
    {
        public const string NamespaceBase = "evteto.mirage.mit";
        public const string NamespaceFaults = "evteto.mirage.mit.faults";
        public const string NamespaceQuery = "evteto.mirage.mit.query";
        public const string NamespaceTypes = "evteto.mirage.mit.types";

        public const int PageSizeDefault = 200;
    }
}
