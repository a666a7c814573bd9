/*
 * Validation view that shows drive sizes and problems split into blocking and non-blocking lists.
 * Clear resets the view, and RefreshClicked reports presses of the refresh button.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface ICompatibilityValidationControl
    {
        void SetDriveValues(long sourceByteCount, DriveInformation[] baseImageDrives, DriveInformation[] containerDrives);

        void SetValidationProblems(IList<ValidationProblem> blockingValidationProblems, IList<ValidationProblem> nonBlockingValidationProblems);

        void Clear();

        void EnableRefresh();

        event Action RefreshClicked;

        void CloseAnimations();
    }
}
