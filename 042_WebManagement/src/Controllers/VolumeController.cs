/*
 * Web API actions that list and manage storage volumes, each handing its work to a service proxy
 * created per call. All three listing actions end in GetNextVolumes, which turns the grid
 * parameters into page properties. Two of them first rewrite gridParams.FilterData with one of the
 * two static filters, either alone or ANDed with the caller's filter. Those static filter objects
 * are shared by every request; the actions only reference them and never change their fields. The
 * nested classes are request shapes whose fields are passed on as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Management.Core.Search;
using Web.Management.Core.Utils;
using System.Collections;
using Ralsalia.Common;

namespace Web.Management.Controllers
{
    /// <summary>
    /// entry point for volume preferences. (view, add, remove)
    /// </summary>
    public class VolumeController : BaseApiController
    {
        /// <summary>
        /// The caller's filter is passed on unchanged, so no fixed volume conditions are added.
        /// </summary>
        public QueryPage<VolumeWithCvdCount> NextVolumes(GridParams gridParams)
        {
            return GetNextVolumes(gridParams);
        }

        /// <summary>
        /// The volume must be mounted and its user state must be Ok. Unlike the non-system filter,
        /// there is no volume type condition here.
        /// </summary>
        private static readonly FilterData functionalVolumesFilterData = new FilterData
        {
            Field = NewFilterExpressionBuilder.And,
            Children = new[]
            {
                new FilterData
                {
                    Field = (int)ElementProperties.VOLUME_STATE,
                    Operator = NewFilterExpressionBuilder.EqualTo,
                    Value = ManagementStrings.VolumeState_Mounted()
                },
                new FilterData
                {
                    Field = (int)ElementProperties.VOLUME_USER_STATE,
                    Operator = NewFilterExpressionBuilder.EqualTo,
                    Value = ManagementStrings.VolumeUserState_Ok()
                }
            }
        };

        /// <summary>
        /// Holds the two conditions of the functional filter, mounted and user state Ok, and also
        /// keeps only regular volumes, so the service (USMT and driver library) volume is left out.
        /// </summary>
        private static readonly FilterData noneSystemVolumesFilterData = new FilterData
        {
            Field = NewFilterExpressionBuilder.And,
            Children = new[]
            {
                new FilterData
                {
                     Field = (int)ElementProperties.VOLUME_STATE,
                     Operator = NewFilterExpressionBuilder.EqualTo,
                     Value = ManagementStrings.VolumeState_Mounted()
                },
                new FilterData
                {
                     Field = (int)ElementProperties.VOLUME_USER_STATE,
                     Operator = NewFilterExpressionBuilder.EqualTo,
                     Value = ManagementStrings.VolumeUserState_Ok()
                },
                new FilterData
                {
                     Field = (int)ElementProperties.VOLUME_VOLUME_TYPE,
                     Operator = NewFilterExpressionBuilder.EqualTo,
                     Value = ManagementStrings.VolumeType_Regular()
                }
            }
        };

        public QueryPage<VolumeWithCvdCount> AllNoneSystemVolumes(GridParams gridParams)
        {
            // The caller's filter is kept and ANDed with the fixed filter, so a grid search can
            // only narrow the result and never widen it past mounted, Ok, regular volumes.
            var filter = gridParams.FilterData;
            if (filter != null)
            {
                var newFilter = new FilterData
                {
                    Field = NewFilterExpressionBuilder.And,
                    Children = new[] { noneSystemVolumesFilterData, filter }
                };
                gridParams.FilterData = newFilter;
            }
            else
            {
                // With no caller filter, the shared static object is assigned as it is, with no
                // wrapper around it.
                gridParams.FilterData = noneSystemVolumesFilterData;
            }
            return GetNextVolumes(gridParams);
        }

        /// <summary>
        /// Works the same way as AllNoneSystemVolumes but uses the filter without the volume type
        /// condition. Volumes of any type that are mounted and Ok can be returned.
        /// </summary>
        public QueryPage<VolumeWithCvdCount> NextFunctionalVolumes(GridParams gridParams)
        {
            var filter = gridParams.FilterData;
            if (filter != null)
            {
                var newFilter = new FilterData
                {
                    Field = NewFilterExpressionBuilder.And,
                    Children = new[] { functionalVolumesFilterData, filter }
                };
                gridParams.FilterData = newFilter;
            }
            else
            {
                gridParams.FilterData = functionalVolumesFilterData;
            }
            return GetNextVolumes(gridParams);
        }

        private QueryPage<VolumeWithCvdCount> GetNextVolumes(GridParams gridParams)
        {
            // The filter set by the calling action is already on gridParams at this point, so it
            // goes into the page properties.
            PageProperties props = GetPageProperties(gridParams);
            logger.TraceFormat("Next Volumes. Page properties: {0}", props);
            return webEnvObj.CreateProxy().NextVolumes(props);
        }

        /// <summary>
        /// Each problem becomes its code and title joined by a single space. For example, Code "E1"
        /// and Title "In use" give "E1 In use".
        /// </summary>
        public IList<string> ValidateForceRemoveVolume(VolumeId volumeId)
        {
            var problems = webEnvObj.CreateProxy().ValidateForceRemoveVolume(volumeId.Id);
            return problems.Select(x => x.Code + " " + x.Title).ToList();
        }

        public void BlockVolume(VolumeIdsParams volumeIds)
        {
            // Blocking and unblocking differ only in the state they pass. Unblocking sets
            // Accepting, not the Ok value that the listing filters compare against.
            SetVolumeUserState(volumeIds, VolumeUserState.Blocked);
        }

        public void UnblockVolume(VolumeIdsParams volumeIds)
        {
            SetVolumeUserState(volumeIds, VolumeUserState.Accepting);
        }

        /// <summary>
        /// All the given ids receive the same state in one proxy call.
        /// </summary>
        private void SetVolumeUserState(VolumeIdsParams volumeIds, VolumeUserState state)
        {
            webEnvObj.CreateProxy().SetVolumeUserState(volumeIds.VolumeIds, state);
        }

        public void AddVolume(VolumeData volume)
        {
            webEnvObj.CreateProxy().AddVolume(volume.Name, volume.Path, volume.Description);
        }

        public void UpdateVolumeInfo(EditVolumeData volume)
        {
            webEnvObj.CreateProxy().UpdateVolumeInfo(volume.Id,volume.Name, volume.Path, volume.Description);
        }

        public void MountVolumes(VolumeIdsParams volumeIds)
        {
            webEnvObj.CreateProxy().MountVolumes(volumeIds.VolumeIds);
        }

        public void UnmountVolumes(VolumeIdsParams volumeIds)
        {
            webEnvObj.CreateProxy().UnmountVolumes(volumeIds.VolumeIds);
        }

        public void RemoveVolumes(VolumeIdsParams volumeIds)
        {
            webEnvObj.CreateProxy().RemoveVolumes(volumeIds.VolumeIds);
        }

        public void ForceRemoveVolumes(VolumeIdsParams volumeIds)
        {
            webEnvObj.CreateProxy().ForceRemoveVolumes(volumeIds.VolumeIds);
        }

        public void ChangeVolume(ChangeVolumeRequest request)
        {
            logger.TraceFormat("Change volume");
            // Each CVD id is wrapped in a PvdId before the move.
            IList<PvdId> pvdIds = request.CvdIds.Select(id => new PvdId(id)).ToList();

            // A missing target volume is sent as -1. The proxy decides what that value means.
            var volumeId = request.VolumeId ?? -1;
            webEnvObj.CreateProxy().MoveCvdVolume(pvdIds, volumeId);
        }

        /// <summary>
        /// Name, path and description for a new volume. The private constructor stops other code
        /// from creating one with new.
        /// </summary>
        public class VolumeData
        {
            private VolumeData()
            {
            }

            public String Name { get; set; }
            public String Path { get; set; }
            public String Description { get; set; }
        }


        /// <summary>
        /// Same shape as VolumeData, plus the Id of the existing volume to update.
        /// </summary>
        public class EditVolumeData
        {
            private EditVolumeData()
            {
            }

            public int Id { get; set; }
            public String Name { get; set; }
            public String Path { get; set; }
            public String Description { get; set; }
        }

        /// <summary>
        /// Carries a single volume id, used by ValidateForceRemoveVolume.
        /// </summary>
        public class VolumeId
        {
            public int Id { get; set; }
        }

        /// <summary>
        /// Carries the id array that the bulk actions (block, mount, unmount, remove) pass to the
        /// proxy unchanged.
        /// </summary>
        public class VolumeIdsParams
        {
            public int[] VolumeIds { get; set; }
        }

        /// <summary>
        /// CvdIds are long values. VolumeId may be null, and ChangeVolume then turns it into -1.
        /// </summary>
        public class ChangeVolumeRequest
        {
            public long[] CvdIds { get; set; }
            public int? VolumeId { get; set; }
        }
    }
}
