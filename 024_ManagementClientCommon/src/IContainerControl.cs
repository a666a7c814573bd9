/*
 * Container view that raises refresh and copy events and accepts a view name.
 */
using System;

namespace Management.ClientCommon
{
    public interface IContainerControl
    {
        event Action OnRefresh;

        event Action OnCopy;

        string ViewName { set; }
    }
}
