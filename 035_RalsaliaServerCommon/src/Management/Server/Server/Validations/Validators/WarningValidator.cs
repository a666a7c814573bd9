namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    /// <summary>
    /// A check on one item whose problems only warn.
    /// </summary>
    public abstract class WarningValidator : BaseValidator<ValidationDataInfo>, ISpecificValidator
    {
        public override bool IsBlocking
        {
            get { return false; }
        }
    }
}
