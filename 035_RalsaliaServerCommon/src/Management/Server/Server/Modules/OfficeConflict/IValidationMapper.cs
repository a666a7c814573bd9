/*
 * Maps the Office versions found in removed layers, added layers and the machine to a validation
 * problem. Each of the three sets of versions is passed as one flags value.
 */
using System;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict
{
	public interface IValidationMapper
	{
		ValidationProblem Validate(OfficeState removedLayers, OfficeState addedLayers, OfficeState machine);
	}

	/// <summary>
	/// Each version is its own bit, so the named combinations are unions: Office2010AndOffice2013
	/// is 2 | 4 = 6, and All is 1 | 2 | 4 | 8 = 15. Any OR of the bits is a valid value, whether or
	/// not it has a name.
	/// </summary>
	[Flags]
	public enum OfficeState
	{
		None = 0,
		Office2007 = 1,
		Office2010 = 2,
		Office2013 = 4,
		Office2016 = 8,
		Office2007AndOffice2010 = Office2007 | Office2010,
		Office2007AndOffice2013 = Office2007 | Office2013,
		Office2007AndOffice2016 = Office2007 | Office2016,
		Office2010AndOffice2013 = Office2010 | Office2013,
		Office2010AndOffice2016 = Office2010 | Office2016,
		Office2013AndOffice2016 = Office2013 | Office2016,
		Office2007AndOffice2010AndOffice2013 = Office2007 | Office2010 | Office2013,
		Office2007AndOffice2010AndOffice2016 = Office2007 | Office2010 | Office2016,
		Office2007AndOffice2013AndOffice2016 = Office2007 | Office2013 | Office2016,
		Office2010AndOffice2013AndOffice2016 = Office2010 | Office2013 | Office2016,
		All = Office2007 | Office2010 | Office2013 | Office2016
	}
}
