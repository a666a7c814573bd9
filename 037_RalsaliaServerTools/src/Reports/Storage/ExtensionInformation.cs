/*
 * Groups file statistics under an extension string, which GetPrivateinfo returns as the group's
 * label.
 */
namespace Ralsalia.Server.Tools.Reports.Storage
{
    public class ExtensionInformation : ExpressionInformationBase
    {
        private string Extension { get; set; }

        public ExtensionInformation(string extension, int samplesNumber) : base(samplesNumber)
        {
            Extension = extension;
        }

        public override string GetPrivateinfo()
        {
            return Extension;
        }
    }
}
