// Stand-in for System.Web.Optimization's BundleCollection and BundleTable: the application's
// bundle table. It bundles nothing; the web app's BundleConfig registers no bundle.
using System.Collections.Generic;

namespace System.Web.Optimization
{
    public class BundleCollection : List<object>
    {
    }

    public static class BundleTable
    {
        public static readonly BundleCollection Bundles = new BundleCollection();
    }
}
