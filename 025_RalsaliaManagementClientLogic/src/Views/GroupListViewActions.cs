/*
 * Names the two group list actions, adding and removing.
 */
namespace Ralsalia.Management.ClientLogic.Views {
    public enum GroupListViewActions {
        Add, Remove
    }
}
