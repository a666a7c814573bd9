/*
 * An exception that carries an unsigned numeric code and no message.
 */
namespace Ralsalia.Desktop.Tee
{
  using System;

  public class DesktopWallpaperApiException : System.Exception
  {
    public uint Code { get; set; }

    public DesktopWallpaperApiException(uint code)
    {
      this.Code = code;
    }
  }
}
