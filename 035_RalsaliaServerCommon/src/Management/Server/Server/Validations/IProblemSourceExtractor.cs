/*
 * Internal contract that yields a validation problem's source object and its element's id, name,
 * user name and machine model. It is covariant in the source type, so an extractor of a derived
 * type can stand in for one of a base type.
 */
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    internal interface IProblemSourceExtractor<out TObject> where TObject : class
    {
        TObject ProblemSource();
        long ElementId();
        string ElementName();
        string ElementUsername();
        string ElementMachineModel();
    }
}
