/*
 * Admin controller for source VMs. Paging, update, delete and create forward to the
 * SourceVmsService; create first rebuilds VmxContent from VmxData and blanks the returned
 * encryption key. ImportSourceVm parses an uploaded .vmx body into two restriction dictionaries,
 * optionally re-reading it in a declared encoding. It returns JSON holding the VM's GUID, its
 * display name and one of those dictionaries as VmxData. ValidateSourceVmDownloadUrl probes a URL
 * with a HEAD request and reports success only on HTTP 200.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Text;
using Ralsalia.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web;
using Web.Management.Core;
using Web.Management.Core.Search;
using Web.Management.Services.Rvm.Ver1_0;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common.Proxy;
using Web.Common;
using Web.Management.Services;
using Web.Management.Core.Utils;
using Ralsalia.Server.Common;
using System.Net.Security;
using Web.Management.Core.Rvm;
using Newtonsoft.Json;
using System.Net;
using System.Text.RegularExpressions;

namespace Web.Management.Controllers.Rvm.Admin
{
    public class AdminSourceVmsController : AdminRestApiController<SourceVmsService>
    {
        [HttpPost]
        public IQueryPage<RvmSourceVm> NextSourceVms(GridParams gridParams)
        {
            return service.GetSourceVms(gridParams);
        }

        [HttpPut]
        public RvmSourceVm UpdateSourceVm(Guid id, RvmSourceVm sourceVm)
        {
            return service.UpdateSourceVm(id, sourceVm);
        }

        [HttpDelete]
        public void DeleteSourceVm(Guid id)
        {
            service.DeleteSourceVm(id);
        }

        [HttpPost]
        public RvmSourceVm CreateSourceVm(RvmSourceVm sourceVm)
        {
            // name is not accepted by vcoid. the displayname is set by the newSourceVmName
            // filename is an extra data that is known to be sent from the web browser
            sourceVm.VmxContent = RvmRestrictionDictionary.ToString(sourceVm.VmxData.Where(svm => svm.Key.ToLower() != "name" && svm.Key.ToLower() != "filename").ToDictionary(dict => dict.Key, dict => dict.Value));
            var newSourceVm = service.CreateSourceVm(sourceVm);
            // _newSourceVm don't include an encryption key except in import, so the _sourceVm.VmxData isn't the vm restrictions
            newSourceVm.EncryptionKey = string.Empty;
            return newSourceVm;
        }

        [HttpPost]
        public HttpResponseMessage ImportSourceVm()
        {
            HttpResponseMessage result = new HttpResponseMessage();

            logger.Trace("Import Image");

            if (Request.Content.IsMimeMultipartContent("form-data"))
            {
                // Runs before the body is read, so a file with another extension is rejected
                // without buffering it. A request with no files in the form passes this check.
                ValidateExtension();

                // Buffers and parses the whole multipart body, part headers and boundaries
                // included, and its total length is what the size check sees.
                var imageFileStream = new MemoryStream(Request.Content.ReadAsByteArrayAsync().Result);
                imageFileStream.Flush();

                // 1048576 is 1024 × 1024, a 1 MiB limit on the buffered body.
                ValidationUtils.ValidateUploadStreamLength(imageFileStream.Length, 1048576L);

                var imageFileAsBytes = imageFileStream.ToArray();
                // The first pass decodes the body as UTF-8. A declared .encoding can later replace
                // the lookup dictionary, but not the one returned as VmxData.
                string imagefileAsString = Encoding.UTF8.GetString(imageFileAsBytes);
                // convert the restrictions to a map of : name(avatar.policy.version) and encoded value(RandomRvmDecoder.Encode)
                var restrictionDict = new RvmRestrictionDictionary();
                // The same text is parsed twice, with FromString's second argument first true and
                // then false. The true result serves the key lookups below, and the false result
                // goes into the response unchanged.
                restrictionDict.FromString(imagefileAsString, true);
                IDictionary<string, string> unXoredRestrictionDicitonary = restrictionDict.GetDictionary();
                
                restrictionDict = new RvmRestrictionDictionary();
                restrictionDict.FromString(imagefileAsString, false);
                IDictionary<string, string> xoredRestrictionDictionary = restrictionDict.GetDictionary();

                string imageEncoding;
                Encoding encoding = null;
                // Only a present, non-empty .encoding value triggers re-decoding. Otherwise
                // encoding stays null and the response falls back to Encoding.Default.
                if (unXoredRestrictionDicitonary.TryGetValue(".encoding", out imageEncoding) && !string.IsNullOrEmpty(imageEncoding))
                {

                    bool validEncoding = true;
                    try
                    {
                        encoding = Encoding.GetEncoding(imageEncoding);
                    }
                    catch (Exception e)
                    {

                        // When the name itself is not recognized, a value such as windows-932-1
                        // yields group 1 "932", which is then tried as a numeric code page. A
                        // digit run too long for int fails TryParse and counts as invalid.
                        Match match = codePageRegex.Match(imageEncoding);
                        if (match.Success)
                        {
                            string codePage = match.Groups[1].Value;
                            int codePageInt;
                            if (int.TryParse(codePage, out codePageInt))
                            {
                                try
                                {
                                    encoding = Encoding.GetEncoding(codePageInt);
                                }
                                catch (Exception)
                                {
                                    validEncoding = false;
                                    // Each failure path logs the exception from the first
                                    // GetEncoding call, not the one from the numeric attempt, and
                                    // leaves encoding null.
                                    logger.Warn("Image file encoding is not a valid code page", e);
                                }
                            }
                            else
                            {
                                validEncoding = false;
                                logger.Warn("Image file encoding is not a valid code page", e);
                            }
                        }
                        else
                        {
                            validEncoding = false;
                            logger.Warn("Image file encoding is not supported", e);
                        }


                    }

                    // Re-parses the raw bytes with the resolved encoding and only the true flag.
                    // This refreshes the dictionary used to look up displayname and the source VM
                    // id.
                    if (validEncoding)
                    {
                        restrictionDict = new RvmRestrictionDictionary();
                        restrictionDict.FromString(encoding.GetString(imageFileAsBytes), true);
                        unXoredRestrictionDicitonary = restrictionDict.GetDictionary();
                    }

                }



                string vmName;
                string sourceVmGuid;
                FusionGuid fusionGuid;

                // check retuired file content
                if (!unXoredRestrictionDicitonary.TryGetValue("displayname", out vmName) ||
                    !unXoredRestrictionDicitonary.TryGetValue("policy.vm.sourcevmid", out sourceVmGuid) ||
                    !FusionGuid.TryParse(sourceVmGuid, out fusionGuid))
                {
                    // displayname and policy.vm.sourcevmid must both be present and the id must
                    // parse as a FusionGuid; otherwise the import fails with one generic message.
                    throw new Exception("Invalid Image file");
                }

                // The guard avoids building the trace message when trace logging is off.
                if (logger.isTraceEnabled)
                {
                    logger.TraceFormat("Image file content, displayName: [{0}], Guid: [{1}]", vmName, fusionGuid);
                }

                // VmxData carries the dictionary from the false-flag UTF-8 parse, not the possibly
                // re-decoded lookup dictionary.
                var restrictonMap = new Dictionary<string, object>
                {
                    {"Guid", fusionGuid.Guid},
                    {"Name", vmName},
                    {"VmxData", xoredRestrictionDictionary}
                };

                var importResult = JsonConvert.SerializeObject(restrictonMap);

                // Sends the JSON body as text/html in the resolved encoding when there is one,
                // otherwise in Encoding.Default.
                result.Content = new StringContent(importResult, encoding ?? Encoding.Default, "text/html");
                result.StatusCode = HttpStatusCode.OK;
                return result;
            }

            throw new Exception("No file was uploaded");
        }

        /// <summary>
        /// Compiled once for the class and case-insensitive, so an upper-case prefix also matches;
        /// group 1 captures the first digit run.
        /// </summary>
        private static readonly Regex codePageRegex = new Regex(@"windows-(\d+)-\d+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Checks only the first posted file, read through HttpContext rather than the Web API
        /// request. The extension is lowercased before comparing, so .VMX is accepted.
        /// </summary>
        private static void ValidateExtension()
        {
            var uploadedFile = HttpContext.Current.Request.Files.Count>0 ? HttpContext.Current.Request.Files[0] : null;
            if (uploadedFile != null && Path.GetExtension(uploadedFile.FileName).ToLower() != ".vmx")
            {
                throw new Exception("Only '.vmx' file extension is supported");
            }
        }

        [HttpGet]
        public Dictionary<string, bool> ValidateSourceVmDownloadUrl(string downloadUrl)
        {
            var reStatus = new Dictionary<string, bool>();
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(downloadUrl);
                // Inside this scope, the request's certificate callback accepts a server only when
                // there are no SSL policy errors.
                using (var validateCertificateScope = new ServerCertificateValidationScope(httpWebRequest, new RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None)))
                {
                    // 15 seconds becomes 15000 milliseconds, the unit Timeout takes.
                    httpWebRequest.Timeout = (int)TimeSpan.FromSeconds(15).TotalMilliseconds;
                    httpWebRequest.Method = "HEAD";
                    httpWebRequest.AllowAutoRedirect = true;
                    // Follows up to 10 redirects, and the status tested is that of the final
                    // response.
                    httpWebRequest.MaximumAutomaticRedirections = 10;
                    // HttpWebRequest throws WebException for error statuses such as 404, so those
                    // land in the catch. A non-error status other than 200 gives success false
                    // here.
                    var response = (HttpWebResponse)(httpWebRequest.GetResponse());
                    reStatus["success"] = response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to validate source vm download url [" + downloadUrl + "]", ex);
                // Timeouts, malformed URLs, certificate rejections and error statuses all collapse
                // into success false, with the URL and the exception logged.
                reStatus["success"] = false;
            }
            
            // The dictionary always holds exactly one key, success.
            return reStatus;
            
        }
    }
}
