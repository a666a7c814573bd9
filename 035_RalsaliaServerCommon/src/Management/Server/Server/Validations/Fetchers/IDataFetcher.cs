/*
 * Contract for filling a ValidationDataOut from a ValidationDataIn request, with no return value.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    public interface IDataFetcher
    {
        void Fetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData);   
    }
}
