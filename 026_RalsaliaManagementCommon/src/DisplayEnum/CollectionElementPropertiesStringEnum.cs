using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for collections. No Id key is registered, so a Group_ID-style lookup would
    /// fall through to other presenters.
    /// </summary>
    public class CollectionElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public CollectionElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.Group_Name, ManagementStrings.Name());
            Add((int) ElementProperties.Group_Description, ManagementStrings.Description());
            Add((int) ElementProperties.Group_CvdCount, ManagementStrings.NumberOfCvds());
            Add((int) ElementProperties.Group_Type, ManagementStrings.Type());
            Add((int)ElementProperties.Group_AssignmentCount, ManagementStrings.NumberOfAssignments());
        }
    }
}
