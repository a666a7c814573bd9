/*
 * Admin REST endpoints that list, import, delete and export certificates through
 * CertificatesService. Import reads a multipart form-data upload into memory and takes the part
 * named filePath. It checks that part's length and passes its text, with the caller's session
 * token, to the service. Export joins the stored payloads into one text body that is returned as a
 * file attachment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Web.Management.Core.Utils;
using Web.Management.Services.Rvm.Ver1_0;
using Web.Management.Core.Search;

namespace Web.Management.Controllers.Rvm.Admin
{
    public class AdminCertificatesController : AdminRestApiController<CertificatesService>
    {
        [HttpGet]
        public IList<Ralsalia.Management.Common.Certificate> GetAllCertificates()
        {
            return service.GetAllCertificates();
        }

        [HttpPost]
        public Task<IList<Ralsalia.Management.Common.Certificate>> ImportCertificate()
        {
            logger.Trace("Import Certificate");
            if (!Request.Content.IsMimeMultipartContent("form-data"))
            {
                throw new Exception("No File uploaded");
            }

            var streamProvider = new MultipartMemoryStreamProvider();
            // The token is read here, on the request thread, and the continuation closes over it.
            var token = webEnvObj.GetSessionData().UserToken;
            var task = Request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith(tsk =>
            {
                // A faulted read rethrows its AggregateException. A cancelled read has no
                // exception, so it gets a generic message.
                if (tsk.IsFaulted || tsk.IsCanceled)
                {
                    if (tsk.Exception != null)
                    {
                        throw tsk.Exception;
                    }
                    throw new Exception("Upload failed");
                }

                if (streamProvider.Contents.Count >= 0)
                {
                    foreach (HttpContent memoryStreamContent in streamProvider.Contents)
                    {
                        // The disposition name is compared with its surrounding quotes, as the
                        // header keeps them. A field named filePath arrives as "\"filePath\"".
                        // Only the first matching part is imported.
                        if (memoryStreamContent.Headers.ContentDisposition.Name.Equals("\"filePath\""))
                        {
                            string content;
                            var stream = memoryStreamContent.ReadAsStreamAsync().Result;
                            // The part's length is checked against the given limit before its text
                            // is read.
                            ValidationUtils.ValidateUploadStreamLength(stream.Length, 10485760L);
                            using (var textReader = new StreamReader(stream))
                            {
                                content = textReader.ReadToEnd();
                            }
                            return service.ImportCertificates(content, token);
                        }
                    }
                }

                // Reached when no part has the expected name, including when the form has no parts
                // at all.
                throw new Exception("No File uploaded");
            });
            return task;
        }

        [HttpDelete]
        public void DeleteCertificates(ItemIdsRequest req)
        {
            service.DeleteCertificates(req.ItemIds);
        }

        [HttpGet]
        public HttpResponseMessage ExportCertificates(long id, bool ie)
        {
            var certificates = service.ExportCertificates(id);

            // Payloads are joined with Environment.NewLine, with no leading or trailing separator.
            // For example, payloads A, B and C give "A", newline, "B", newline, "C". A separator
            // is only added once the text built so far is non-empty.
            var exportedCerificates = string.Empty;
            foreach (var certificate in certificates)
            {
                if (!string.IsNullOrEmpty(exportedCerificates))
                {
                    exportedCerificates += Environment.NewLine;
                }
                
                exportedCerificates += certificate.Payload;
            }
            
            var response = Request.CreateResponse(HttpStatusCode.OK);
            response.Content = new StringContent(exportedCerificates);
            // The file name is built from the server's local time.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = string.Format("Rvm_exported_cert_{0:yyyy-MM-dd-HH:mm:ss}.cer", DateTime.Now)
            };

            return response;
        }
    }
}
