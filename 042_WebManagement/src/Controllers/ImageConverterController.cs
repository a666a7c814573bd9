/*
 * Accepts a multipart form upload of an image, re-encodes it in memory with System.Drawing and
 * returns it as a base64 RvmSourceVmImage. CreateImageData first checks the upload size through
 * the request's file collection. It then reads the multipart body asynchronously and handles the
 * first part in a continuation, where ValidateMediaType picks the output ImageFormat from the
 * part's content type. A request that is not multipart, an empty body, or a first part with
 * another form field name ends in an exception rather than a result.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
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
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Web.Management.Controllers
{
    public class ImageConverterController : BaseApiController
    {
        /// <summary>
        /// Holds the form field name with its surrounding double quotes, because the comparison
        /// against the first part's Content-Disposition name is exact and case-sensitive.
        /// </summary>
        public const string imageObjectName = "\"imageObject\"";
        public const string binaryEncodingName = "base64";

        [HttpPost]
        public Task<RvmSourceVmImage> CreateImageData()
        {
            // Check if the request is multipart with form data
            if (Request.Content.IsMimeMultipartContent("form-data"))
            {
                var files = webEnvObj.GetRequest().Files;

                if (files.Count > 0)
                {
                    var uploadedFile = files[0];
                    if (uploadedFile != null)
                    {
                        // 4194304 is 4 × 1024 × 1024, a 4 MiB ceiling. Only the first file's
                        // length is checked, and the check runs before the multipart body is read.
                        ValidationUtils.ValidateUploadStreamLength(uploadedFile.ContentLength, 4194304L);
                    }
                }

                var streamProvider = new MultipartMemoryStreamProvider();
                string base64String = string.Empty;

                // Read the MIME multipart content using the stream provider we just created.
                return Request.Content.ReadAsMultipartAsync(streamProvider).ContinueWith(tsk =>
                {
                    // A faulted read rethrows its AggregateException inside the continuation, so
                    // the returned task faults with it. A cancelled read carries no exception and
                    // gets the generic message instead.
                    if (tsk.IsFaulted || tsk.IsCanceled)
                    {
                        if (tsk.Exception != null)
                        {
                            throw tsk.Exception;
                        }
                        throw new Exception("Failed to upload virtual machine image");
                    }

                    if (streamProvider.Contents.Count > 0)
                    {
                        HttpContent image = streamProvider.Contents[0];
                        ImageFormat imageFormat;
                        string mediaType = image.Headers.ContentType.MediaType;
                        // The && short-circuits, so the media type is only checked for the
                        // expected field. An unsupported type makes ValidateMediaType throw rather
                        // than return false.
                        if (image.Headers.ContentDisposition.Name.Equals(imageObjectName) && ValidateMediaType(mediaType, out imageFormat))
                        {
                            using (Stream stream = image.ReadAsStreamAsync().Result)
                            using (Image original = Image.FromStream(stream))
                            using (var ms = new MemoryStream())
                            {
                                // Saving through the decoded Image means the returned bytes are a
                                // fresh encoding in imageFormat, not the uploaded bytes. Data that
                                // Image.FromStream cannot decode throws before this point.
                                original.Save(ms, imageFormat);
                                byte[] imgBytes = ms.ToArray();
                                base64String = Convert.ToBase64String(imgBytes);
                            }

                            // ImageType keeps the part's media type exactly as sent, with its
                            // original casing, even though the switch below matched it lowercased.
                            return new RvmSourceVmImage{BinaryEncoding = binaryEncodingName , ImageData = base64String , ImageType = mediaType};
                        }
                    }

                    throw new Exception("No File uploaded");
                });
            }

            throw new Exception("No File uploaded");
            
        }



        /// <summary>
        /// Maps a lowercased media type to the format used for re-encoding: jpg and jpeg to Jpeg,
        /// gif to Gif, x-icon also to Jpeg, png to Png and bmp to Bmp. Any other type throws, so
        /// the method only ever returns true.
        /// </summary>
        private bool ValidateMediaType(string mediaType, out ImageFormat imageFormat)
        {
            imageFormat = null;
            switch (mediaType.ToLower())
            {
                case "image/jpg":
                case "image/jpeg":
                    imageFormat = ImageFormat.Jpeg;
                    return true;

                case "image/gif":
                    imageFormat = ImageFormat.Gif;
                    return true;

                case "image/x-icon":
                    imageFormat = ImageFormat.Jpeg;
                    return true;

                case "image/png":
                    imageFormat = ImageFormat.Png;
                    return true;
                case "image/bmp":
                    imageFormat = ImageFormat.Bmp;
                    return true;
                default:
                    throw new Exception("Invalid file format. Verify the file is a valid image file.");

            }
        }
    }
}
