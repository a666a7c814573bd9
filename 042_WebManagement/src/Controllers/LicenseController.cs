/*
 * Exposes license operations over Web API: uploading a license file, setting a serial, and reading
 * the current license info. Each one is forwarded to a proxy that webEnvObj creates. The upload
 * reads the multipart form into memory and finds the part for the selectLicenseFile field. It
 * hands that part's bytes to the proxy's UpdateLicense, and the continuation's return value
 * becomes the task's LicenseInfo.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Ralsalia.Common;
using Web.Common;
using Ralsalia.Management.Common;

namespace Web.Management.Controllers {
    public class LicenseController: BaseApiController {
        public Task<LicenseInfo> UpdateLicense() {
            logger.Trace("Import License");
			
			if (!Request.Content.IsMimeMultipartContent("form-data")) {
				Request.CreateErrorResponse(HttpStatusCode.BadRequest, "No File uploaded");
				return null;
			}
			
			// The proxy is created before the asynchronous read so that the continuation lambda
			// can capture it.
			Web.Common.IWebProxy proxy = webEnvObj.CreateProxy();

			var streamProvider = new MultipartMemoryStreamProvider();

			return Request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith(

				(tsk) => {
					if (tsk.IsFaulted || tsk.IsCanceled) {
						Request.CreateErrorResponse(HttpStatusCode.InternalServerError, tsk.Exception);
						return null;
					}
					foreach (var item in streamProvider.Contents) {
						// Content-Disposition names keep their surrounding quotes, so the literal
						// includes them; the method returns on the first matching part, so any
						// later part with that name is ignored.
						if (item.Headers.ContentDisposition.Name.Equals("\"selectLicenseFile\"")) {
							Stream stream = item.ReadAsStreamAsync().Result;
							byte[] bytes = new byte[stream.Length];
							stream.Read(bytes, 0, (int) stream.Length);
							return proxy.UpdateLicense(bytes, true);
						}
					}
					// Reached when the upload has no part with that field name, and the task then
					// yields null.
					Request.CreateErrorResponse(HttpStatusCode.BadRequest, "No File uploaded");
					return null;
				});
        }
		
		public LicenseInfo UpdateLicenseSerial(string serial) {
			var license = webEnvObj.CreateProxy().UpdateLicenseSerial(serial, true);
			return license;
		}
		
		public LicenseInfo GetLicenseInfo() {
            var license = webEnvObj.CreateProxy().GetLicenseInfo();
			return license;
        }
    }
}
