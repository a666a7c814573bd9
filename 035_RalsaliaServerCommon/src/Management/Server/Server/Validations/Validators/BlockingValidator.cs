namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    /// <summary>
    /// A check on one item whose problems block the operation.
    /// </summary>
    public abstract class BlockingValidator : BaseValidator<ValidationDataInfo>, ISpecificValidator
    {
        public override bool IsBlocking
        {
            get { return true; }
        }
    }
}
