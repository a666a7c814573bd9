/*
 * Menu of actions, action groups and separators; the index overloads insert at a position instead
 * of appending, and IsOpen is read-only.
 */
namespace Management.ClientCommon
{
    public interface IClientContextMenu
    {
        void AddAction(IClientAction action);

        void InsertAction(int index, IClientAction action);

        void AddActionGroup(IClientActionGroup group);

        bool Enabled { get; set; }

        bool IsOpen { get; }

        void AddSeparator();

        void AddSeparator(int index);
    }
}
