/*
 * Grid wrapper that reports selection changes and whether its current state is valid.
 */
using System;

namespace Management.ClientCommon.Controls
{
    public interface IListSelectionControl
    {
        event Action SelectionChanged;

        bool IsValidState { get; }

        IDataListContainerControl ContainerGridControl { get; }
    }
}
