/*
 * Lists the four user libraries: Documents, Pictures, Music and Videos.
 */
namespace Ralsalia.Desktop.Notification
{
	public enum KnownShellFolder
	{
		DocumentsLibrary,
		PicturesLibrary,
		MusicLibrary,
		VideosLibrary
	}
}
