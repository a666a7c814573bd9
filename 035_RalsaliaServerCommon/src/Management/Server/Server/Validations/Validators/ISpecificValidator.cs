namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    /// <summary>
    /// A validator run once for each validated item.
    /// </summary>
    public interface ISpecificValidator : ITValidator<ValidationDataInfo>
    {
    }
}
