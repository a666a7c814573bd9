namespace Management.ClientCommon
{
    /// <summary>
    /// Groups actions, with separators between them, under one menu entry.
    /// </summary>
    public interface IClientActionGroup
    {
        void AddAction(IClientAction action);
        void AddSeperator();

        /// Used to release references from the dynamic context menu.
        object InternalActionGroup { get; }
    }
}
