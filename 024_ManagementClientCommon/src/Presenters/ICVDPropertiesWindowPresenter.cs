/*
 * Show takes an action, while ItemChanged reports changes as an event.
 */
using System;

namespace Management.ClientCommon.Presenters
{
    public interface ICVDPropertiesWindowPresenter
    {
        void Show(Action itemChangedAction);

        event Action ItemChanged;
    }
}
