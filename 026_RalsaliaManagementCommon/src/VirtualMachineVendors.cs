/*
 * Reports whether a vendor string exactly matches one of five fixed virtual machine vendor names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Management.Common
{
    public class VirtualMachineVendors
    {
        private static readonly HashSet<string> vendorNames =
            new HashSet<string>()
                {
                    "VMware, Inc.",
                    "Microsoft Corporation",
                    "Xen",
                    "Parallels Software International Inc.",
                    "innotek Gmbh"
                };

        public static bool IsVirtualMachine(string vendorName)
        {
            // The default comparer is ordinal and case-sensitive, so any difference in case or
            // punctuation fails, and null returns false.
            return vendorNames.Contains(vendorName);
        }
    }
}
