/*
 * Shows CVD-to-user bindings and raises an edit event that carries a binding and a string.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Controls
{
    public interface ICvdUserBindingControl
    {
        void SetCvdUsersBinding(IList<CvdUserBinding> data);

        event Action<CvdUserBinding, string> EditWebAccessUser;
    }
}
