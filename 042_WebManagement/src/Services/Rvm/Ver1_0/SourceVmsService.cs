/*
 * Manages source VMs through the Rvm web proxy, with one disposed proxy per call. Get, update and
 * delete first load the stored source VM and throw SourceVmNotFoundException when the proxy
 * returns null. Update merges chosen fields from the request into the stored object and sends that
 * back. Create sends the request object itself after processing its image and trimming its name.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;
using Web.Management.Core.Search;
using Web.Management.Core.Utils;
using Web.Management.Models.Rvm.Ver1_0.Exceptions;

namespace Web.Management.Services.Rvm.Ver1_0
{
    public class SourceVmsService : BaseRvmService
    {
        public SourceVmsService(Common.WebEnv.IWebEnv webEnv)
            : base(webEnv)
        {
            
        }

        public IEnumerable<RvmSourceVm> GetAllSourceVms()
        {
            return GetSourceVms(null).Elements;
        }

        public IQueryPage<RvmSourceVm> GetSourceVms(GridParams gridParams)
        {
            var pageProperties = gridParams == null ? EmptyPageProperties : GetPageProperties(gridParams);
            logger.TraceFormat("NextSourceVms, Page Properties:'{0}'", pageProperties);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.NextSourceVms(pageProperties);
        }

        public RvmSourceVm GetSourceVm(Guid id)
        {
            logger.TraceFormat("GetSourceVm:'{0}'", id);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                var sourceVm = proxy.GetSourceVm(id);

                if (sourceVm == null)
                    throw new SourceVmNotFoundException(id);

                return sourceVm;
            }
        }

        public RvmSourceVm UpdateSourceVm(Guid id, RvmSourceVm sourceVm)
        {
            logger.DebugFormat("UpdateSourceVm:'{0}', RvmSourceVm:'{1}'", id, sourceVm);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                // Read-modify-write: fields that are not copied below keep their stored values.
                var oldSourceVm = proxy.GetSourceVm(id);
              
                if (oldSourceVm == null)
                    throw new SourceVmNotFoundException(id);

                // Name must be non-null and is trimmed; Description, Url and EULA are copied as
                // given, null included.
                oldSourceVm.Name = sourceVm.Name.Trim();
                oldSourceVm.Description = sourceVm.Description;
                oldSourceVm.Url = sourceVm.Url;
                oldSourceVm.EULA = sourceVm.EULA;
                // A null incoming image leaves the stored image untouched, so this update cannot
                // clear an image.
                if (sourceVm.Image != null)
                {
                    // When both images exist, the stored image object is kept and its encoding,
                    // data and type are overwritten.
                    if (oldSourceVm.Image != null)
                    {
                        oldSourceVm.Image.BinaryEncoding = sourceVm.Image.BinaryEncoding;
                        oldSourceVm.Image.ImageData = sourceVm.Image.ImageData;
                        oldSourceVm.Image.ImageType = sourceVm.Image.ImageType;
                    }
                    else
                    oldSourceVm.Image = sourceVm.Image;
                    // In both branches the merged image is passed to
                    // RvmImageUtils.ConvertToPngAndResize before the update is sent.
                    RvmImageUtils.ConvertToPngAndResize(oldSourceVm.Image);
                }
                
                return proxy.UpdateSourceVm(oldSourceVm);
            }
        }

        public RvmSourceVm CreateSourceVm( RvmSourceVm sourceVm )
        {
            logger.DebugFormat("CreateSourceVm: RvmSourceVm:'{0}'", sourceVm);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                // Image processing runs before the name is trimmed and before the create call.
                RvmImageUtils.ConvertToPngAndResize(sourceVm.Image);
                sourceVm.Name = sourceVm.Name.Trim();
                return proxy.CreateSourceVm(sourceVm);
            }
        }

        public void DeleteSourceVm(Guid id)
        {
            logger.DebugFormat("DeleteSourceVm:'{0}', ", id);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                // Checking existence first makes a missing id fail with SourceVmNotFoundException
                // before any delete is sent to the proxy.
                var sourceVm = proxy.GetSourceVm(id);
                
                if (sourceVm == null)
                    throw new SourceVmNotFoundException(id);

                proxy.DeleteSourceVm(id);
            }
        }
    }
}
