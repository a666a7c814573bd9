/*
 * Presenter contract for assignment validation results, plus the delegate shapes of the validation
 * calls. Each delegate returns a list of AssignmentCompatibilityValidationResult. They differ in
 * whether they target CVDs by PvdId or devices by ContainerId, and in which layer and domain
 * details they take.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Presenters
{
    public interface IAssignValidationPresenter
    {
        event Action SelecctionChanged;
        void AddValidationResult(IList<AssignmentCompatibilityValidationResult> validationResults);
        IList<AssignmentCompatibilityValidationResult> GetValidationResult();

        int Count { get; }

        void ClearValidationResult();

        void FinishedAssignmentValidation(int total);
    }

    /// <summary>
    /// GeneralValidationMethod takes only the CVD ids, with no layer or domain input.
    /// </summary>
    public delegate IList<AssignmentCompatibilityValidationResult> GeneralValidationMethod(IList<PvdId> pvds);

    public delegate IList<AssignmentCompatibilityValidationResult> CvdLayersValidationMethod(IList<PvdId> pvds,
                                                                                             IList<ImageIdentifier> layerIds, DomainInfo domainInfo);

    public delegate IList<AssignmentCompatibilityValidationResult> CvdBaseAndAppLayerValidationMethod(
        IList<PvdId> pvds,
        ImageIdentifier
            baseId,
        ImageIdentifier
            layerId);

    /// <summary>
    /// Both device variants take a ContainerId list, a base image and a DomainInfo. Only the second
    /// also takes app layer ids.
    /// </summary>
    public delegate IList<AssignmentCompatibilityValidationResult> DeviceBaseLayerValidationMethod(
        IList<ContainerId> deviceIds,
        ImageIdentifier
            baseId,
        DomainInfo domainInfo);

    public delegate IList<AssignmentCompatibilityValidationResult> DeviceBaseAndAppLayersValidationMethod(
        IList<ContainerId> deviceIds,
        ImageIdentifier
            baseId,
        IList<ImageIdentifier>
            appLayerIds,
        DomainInfo domainInfo);
}
