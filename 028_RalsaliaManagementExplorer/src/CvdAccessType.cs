/*
 * Names the kind of access requested; ExplorerValidator skips loading the user's other CVDs for
 * File.
 */
namespace Ralsalia.Management.Explorer
{
	public enum CvdAccessType
	{
		Dir = 1,
		File = 2,
		Archive = 3,
	}
}
