/*
 * Lists the OSVersion enum values that pass one of two OsVersionUtils checks and renders each set
 * as a comma-separated string of their integer values. Values appear in the order Enum.GetValues
 * returns them. The private getters filter the enum, and the public methods join the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Models
{
  public class OsVersionModel
  {
    private IList<OSVersion> GetLayerSuportedOses()
    {
      return Enum.GetValues(typeof (OSVersion)).Cast<OSVersion>().Where(OsVersionUtils.SupportsBaseImage).ToList();
    }

    private IList<OSVersion> GetSupportMigrationOses()
    {
      return Enum.GetValues(typeof (OSVersion)).Cast<OSVersion>().Where(OsVersionUtils.SupportsMigration).ToList();
    }

    public string SuportedOsesString()
    {
      var suportedOsList = GetLayerSuportedOses();
      var result = new StringBuilder();
      // A comma goes only between items: values 2 and 7 give "2,7", a single value 7 gives "7",
      // and an empty list gives an empty string.
      for (int i = 0; i < suportedOsList.Count; ++i)
      {
        result.Append((int)suportedOsList[i]);
        if (i + 1 != suportedOsList.Count)
        {
          result.Append(",");
        }
      }
      return result.ToString();
    }

    public string SupportedOSesToMigrateString()
    {
      var supportMigrationOsList = GetSupportMigrationOses();
      var result = new StringBuilder();
      for (int i = 0; i < supportMigrationOsList.Count; ++i)
      {
        result.Append((int)supportMigrationOsList[i]);
        if (i + 1 != supportMigrationOsList.Count)
        {
          result.Append(",");
        }
      }
      return result.ToString();
    }
  }
}
