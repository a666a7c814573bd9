/*
 * Names six event list actions, four of them delete variants.
 */
namespace Ralsalia.Management.ClientLogic.Views {
    public enum EventListViewActions {
        Acknowledge, Reinstate, Delete, DeleteAll, DeleteAllAck, DeleteEvents
    }
}
