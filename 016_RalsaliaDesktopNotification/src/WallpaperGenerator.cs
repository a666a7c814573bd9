using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// Makes a temporary wallpaper the size of the primary screen with a message in its middle.
    /// </summary>
    public class WallpaperGenerator
    {
        public void GenerateTempUserWallpaper(string wallpaperPath, string text)
        {
            Generate(wallpaperPath, text, ImageFormat.Jpeg);
        }

        /// <summary>
        /// The logon screen image with the message, in wallpaperDir: logon.bmp for XP, otherwise the
        /// OEM logon background backgroundDefault.jpg.
        /// </summary>
        public void GenerateLogonWallpapers(string wallpaperDir, OSVersion osVersion, string text)
        {
            bool xp = osVersion == OSVersion.XP;
            Generate(PathUtils.FullPath(wallpaperDir, xp ? "logon.bmp" : "backgroundDefault.jpg"), text, xp ? ImageFormat.Bmp : ImageFormat.Jpeg);
        }

        private static void Generate(string wallpaperPath, string text, ImageFormat imageFormat)
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(SystemFonts.MessageBoxFont.FontFamily, 24f, FontStyle.Bold))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.Clear(Color.Black);
                graphics.DrawString(text, font, Brushes.White, new RectangleF(0, 0, bounds.Width, bounds.Height), format);
                bitmap.Save(wallpaperPath, imageFormat);
            }
        }
    }
}
