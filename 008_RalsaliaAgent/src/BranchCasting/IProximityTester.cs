/*
 * Declares a test that is started, fed echo responses, and then reports success.
 */
namespace Ralsalia.Agent.BranchCasting
{
    public interface IProximityTester
    {
        void StartTest();
        bool HandleEchoResponse();
        bool Success { get; }
    }
}
