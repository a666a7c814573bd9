/*
 * Groups file statistics under a file-size string, which GetPrivateinfo returns as the group's
 * label.
 */
namespace Ralsalia.Server.Tools.Reports.Storage {
    public class FileSizeInformation : ExpressionInformationBase {
        private string FileSize { get; set; }

        public FileSizeInformation(string fileSize, int samplesNumber)
            : base(samplesNumber) {
            FileSize = fileSize;
        }

        public override string GetPrivateinfo() {
            return FileSize;
        }
    }
}
