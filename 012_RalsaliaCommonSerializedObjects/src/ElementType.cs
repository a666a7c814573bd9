/*
 * Lists three element kinds, ListTable, ListElements and Property, valued 0, 1 and 2.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum ElementType
    {
        ListTable,
        ListElements,
        Property
    }
}
