namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    /// <summary>
    /// A validator run once over the data of all validated items together.
    /// </summary>
    public interface IGenericValidator : ITValidator<ValidationDataOut>
    {
    }
}
