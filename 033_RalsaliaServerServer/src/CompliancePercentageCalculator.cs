/*
 * Turns the combined layer programs and the CVD's installed programs into a whole-number
 * percentage, with matching done by name and version. The uiaCompliance setting decides whether
 * CVD programs missing from the layers enlarge the denominator.
 */
using System.Collections.Generic;

using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Server
{
    public static class CompliancePercentageCalculator
    {
        public static int CalculateCompliancePercentage(ICollection<AddRemoveProgram> biPrograms, IEnumerable<AddRemoveProgram> cvdPrograms)
        {
            var uiaCompliance = ConfigEnvironment.GetConfigBool("uiaCompliance", false);

            var instPrograms = new HashSet<AddRemoveProgram>(new AddRemoveProgramComparer());
            var nonInstPrograms = new HashSet<AddRemoveProgram>(new AddRemoveProgramComparer());

            // An empty layer list counts as fully compliant, which also keeps the divisions below
            // from dividing by zero.
            if (biPrograms.Count == 0)
            {
                return 100;
            }

            // Divide cvd programs into installed and non-installed programs
            foreach (var program in cvdPrograms)
            {
                if (biPrograms.Contains(program))
                {
                    // The sets deduplicate, so a program listed twice in the CVD counts once.
                    instPrograms.Add(program);
                }
                else if (uiaCompliance)
                {
                    nonInstPrograms.Add(program);
                }
            }

            int compliancePrecent;
            // Integer division truncates. Example: 4 layer programs with 3 found in the CVD gives
            // 300/4 = 75 when off; with 2 further CVD-only programs and the setting on, it gives
            // 300/6 = 50.
            if (uiaCompliance)
            {
                // Installed programs as in the Mirage-UIA compliance calculation
                compliancePrecent = (instPrograms.Count * 100) / (biPrograms.Count + nonInstPrograms.Count);
            }
            else
            {
                // Installed programs as Mirage2.0 compliance calculation
                compliancePrecent = (instPrograms.Count * 100) / biPrograms.Count;
            }

            return compliancePrecent;
        }
    }
}
