namespace Ralsalia.Desktop.Common
{
    public enum WallpaperTextAlignment
    {
        Bottom,
        Top
    }
}
