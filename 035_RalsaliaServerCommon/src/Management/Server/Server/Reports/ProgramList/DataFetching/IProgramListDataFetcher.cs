/*
 * Declares a fetcher that fills the given fetched-data object with what dataToFetch asks for.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public interface IProgramListDataFetcher
    {
        void Fetch(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data);
    }
}
