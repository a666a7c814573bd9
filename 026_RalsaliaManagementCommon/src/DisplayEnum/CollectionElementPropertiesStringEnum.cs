/*
 * Builds display labels for collection element properties, registering each int-cast
 * ElementProperties value with its text from ManagementStrings.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class CollectionElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public CollectionElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.COLLECTION_NAME, ManagementStrings.Name());
            Add((int) ElementProperties.COLLECTION_DESCRIPTION, ManagementStrings.Description());
            // COLLECTION_CVD_NUMBER and COLLECTION_ASSIGNMENT_NUMBER hold counts, so their labels
            // use the number-of wording rather than the item names.
            Add((int) ElementProperties.COLLECTION_CVD_NUMBER, ManagementStrings.NumberOfCvds());
            Add((int) ElementProperties.COLLECTION_TYPE, ManagementStrings.Type());
            Add((int)ElementProperties.COLLECTION_ASSIGNMENT_NUMBER, ManagementStrings.NumberOfAssignments());
        }
    }
}
