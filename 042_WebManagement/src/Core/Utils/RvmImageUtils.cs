using System;
using System.Drawing;
using System.Drawing.Imaging;
using Ralsalia.Management.Common;
using Stream = System.IO.Stream;
using MemoryStream = System.IO.MemoryStream;
using Math = System.Math;
using Convert = System.Convert;

namespace Web.Management.Core.Utils
{
    /// <summary>
    /// This utility class has methods to resize images and convert them to PNG.
    /// </summary>
    public class RvmImageUtils
    {
        /// <summary>
        /// The longest side of the result is at most this many pixels.
        /// </summary>
        private const int MaxSize = 128;
        
        /// <summary>
        /// Converts the image in img to PNG and resizes it.
        /// </summary>
        /// <param name="img">The original image.</param>
        /// <returns>The same img parameter with the image data field
        /// replaced by a resized PNG image encoded with Base64.</returns>
        public static RvmSourceVmImage ConvertToPngAndResize(RvmSourceVmImage img)
        {
            if (img == null)
                return null;
            
            // Only the MIME types known to GetImageFormat are processed; others are returned
            // untouched.
            var imgFormat =  GetImageFormat(img);
            
            // Couldn't get proper format. Can't do anything.
            if (imgFormat == null)
                return img;

            // The image data must be valid Base64, otherwise this throws.
            var origBytes = GetBytes(img.ImageData);
            // Compared by reference against the shared ImageFormat.Png instance that
            // GetImageFormat returns.
            if (imgFormat == ImageFormat.Png)
            {
                // Already a PNG image, just resize it.
                img.ImageData = GetBase64String(Resize(origBytes));
                // ImageType is left as it is, because the data is still PNG.
                return img;
            }

            // Convert the image to PNG.
            origBytes = ConvertToPng(origBytes);
            
            // Change type accordingly.
            img.ImageType = "image/png";

            // Resize and return it.
            img.ImageData = GetBase64String(Resize(origBytes));

            return img;
        }

        private static byte[] Resize(byte[] bytes)
        {
            using (var sourceBitmapStream = new MemoryStream(bytes))
            using (var sourceBitmap = Image.FromStream(sourceBitmapStream))
            {
                float width = sourceBitmap.Width;
                float height = sourceBitmap.Height;

                // Get the proper ratio for the image.
                float widthRatio = MaxSize / width;
                float heightRatio = MaxSize / height;
                // The smaller ratio keeps the aspect ratio and fits both sides, e.g. 256x64 gives
                // 0.5 and becomes 128x32.
                var chosenRatio = Math.Min(widthRatio, heightRatio);

                // Is it necessary to shrink the image?
                if (chosenRatio >= 1f)
                {
                    // Return original.
                    return bytes;
                }

                // Calculate the size of the new (resized) image.
                var newWidth = (int) (width*chosenRatio);
                // Truncation can make a very thin image 0 pixels on one side, which Bitmap
                // rejects.
                var newHeight = (int) (height*chosenRatio);

                using (var newBitmap = new Bitmap(newWidth, newHeight))
                {
                    using (var g = Graphics.FromImage(newBitmap))
                        g.DrawImage(sourceBitmap, 0, 0, newWidth, newHeight);

                    using (var destStream = new MemoryStream())
                    {
                        // Save in PNG format (because it should be already).
                        newBitmap.Save(destStream, ImageFormat.Png);

                        // Return it.
                        return destStream.ToArray();
                    }
                }
            }
        }
        
        private static byte[] ConvertToPng(byte[] bytes)
        {
            using (var origStream = new MemoryStream(bytes))
            using (var origBitmap = Image.FromStream(origStream))
            using (var destStream = new MemoryStream())
            {
                // Save in PNG format.
                origBitmap.Save(destStream, ImageFormat.Png);

                // Return it.
                return destStream.ToArray();
            }
        }

        /// <summary>
        /// Returns the corresponding image format for img.
        /// </summary>
        /// <param name="img">The image.</param>
        /// <returns>The image format.</returns>
        public static ImageFormat GetImageFormat(RvmSourceVmImage img)
        {
            if (img == null)
                return null;

            return GetImageFormat(img.ImageType);
        }

        /// <summary>
        /// Matching ignores case; unknown or blank types give null.
        /// </summary>
        public static ImageFormat GetImageFormat(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return null;

            switch (type.ToLower())
            {
                case "image/jpg":
                case "image/jpeg":
                    return ImageFormat.Jpeg;

                case "image/gif":
                    return ImageFormat.Gif;

                case "image/x-icon":
                    return ImageFormat.Icon;

                case "image/png":
                    return ImageFormat.Png;

                case "image/bmp":
                    return ImageFormat.Bmp;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts the img.ImageData string (encoded in Base64) to a byte array.
        /// </summary>
        /// <param name="data">Base64 string to decode.</param>
        /// <returns>A byte array with the decoded info.</returns>
        public static byte[] GetBytes(string data)
        {
            // Throws on null or malformed input.
            return Convert.FromBase64String(data);
        }

        /// <summary>
        /// Converts the byte array containing the image data to a Base64 encoded string.
        /// </summary>
        /// <param name="bytes">Bytes from the image data.</param>
        /// <returns>base64 encoded representation of the parameter.</returns>
        public static string GetBase64String(byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }
    }
}
