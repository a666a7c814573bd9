/*
 * Groups file statistics under a path string, which GetPrivateinfo returns as the group's label.
 */
namespace Ralsalia.Server.Tools.Reports.Storage {
    public class PathInformation : ExpressionInformationBase {
        private string Path { get; set; }

        public PathInformation(string path, int samplesNumber)
            : base(samplesNumber) {
            Path = path;
        }

        public override string GetPrivateinfo() {
            return Path;
        }
    }
}
