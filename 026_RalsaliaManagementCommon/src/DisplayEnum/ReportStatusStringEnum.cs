/*
 * Maps each ReportStatus value, cast to int, to its ManagementStrings text. Although the keys are
 * ints, the check compares against the ReportStatus member count, so a status added without an Add
 * makes construction throw.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class ReportStatusStringEnum : DisplayEnum<int>
    {
        public ReportStatusStringEnum()
        {
            Add((int) ReportStatus.InProgress, ManagementStrings.InProgress());
            Add((int) ReportStatus.Done, ManagementStrings.Done());
            Add((int) ReportStatus.Failed, ManagementStrings.Failed());

            if (Enum.GetValues(typeof(ReportStatus)).Length != Values.Count)
                throw new ArgumentException("One of ReportStatus enum name was not assigned");
        }
    }
}
