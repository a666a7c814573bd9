/*
 * Pipeline stage that handles a token, returns a token, and carries processing statistics.
 */
namespace Ralsalia.Common.Dedup
{
    public interface IPipelineStation
    {
        ProcessingStatistics Statistics { get; set; }
        PipelineToken Handle(PipelineToken token);
    }
}
