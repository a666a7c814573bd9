/*
 * Pairs a directory's display name with its URL.
 */
namespace Ralsalia.Web.CvdExplorer.ViewModels {
    public class DirectoryNameAndURL {
        public string Name { get; set; }
        public string URL { get; set; }
    }
}
