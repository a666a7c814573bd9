/*
 * Window listing potential branch reflectors, which are added in lists after Init, with an event
 * to go to them.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon.Windows;

namespace Management.ClientCommon.Controls
{
    public interface IPotentialBrsWindow : IManagementWindow
    {
        void Init();
        void AddPotentialBrs(IList<PotentinalBranchReflectorInfo> brs);

        event Action GoToBrsAction;

        void OnClose();
    }
}
