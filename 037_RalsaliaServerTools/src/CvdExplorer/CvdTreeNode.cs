using System.Windows.Forms;

namespace Ralsalia.Server.Tools.CvdExplorer
{
    /// <summary>
    /// The root of a loaded CVD's tree, named by the CVD (and the archive version when one is
    /// shown); its text names the output folder that extractions go to.
    /// </summary>
    public class CvdTreeNode : TreeNode
    {
        private const int CvdImage = 4;

        public CvdTreeNode(string text) : base(text)
        {
            ImageIndex = CvdImage;
            SelectedImageIndex = CvdImage;
        }
    }
}
