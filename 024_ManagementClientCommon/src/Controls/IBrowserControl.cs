/*
 * Container control that is given a primary Uri and a fallback Uri.
 */
using System;

namespace Management.ClientCommon.Controls
{
    public interface IBrowserControl : IContainerControl
    {
        void SetTargets(Uri primary, Uri fallback);

        void OnShow();
    }
}
