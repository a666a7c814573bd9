using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Xunit;
using ManifestTree = Ralsalia.Common.Manifest.Manifest;

namespace Ralsalia.Agent.Tests
{
    public class BatchDownloadTests
    {
        [Fact]
        public void PackagesRunOneAfterAnotherUnderOneTokenAndTheFirstFailureEndsTheBatch()
        {
            var events = new List<string>();
            var packages = new List<DownloadParametersPackage>
            {
                Package("a", 2, 100, events),
                Package("b", 3, 50, events),
                Package("c", 1, 10, events)
            };
            ServerError result = null;
            var tokens = new List<IPrivateProgressToken>();
            var manager = new BatchDownloadManager(packages, (mgr, package, token, localStore) =>
            {
                tokens.Add(token);
                events.Add("start " + package.ContextId);
                mgr.OnSingleDownloadComplete(package.ContextId == 2 ? ServerError.NetworkError : ServerError.Success);
            }, new EmptyLocalStore(), status => result = status);

            IProgressToken progress = manager.ProcessDownloadRequests();

            Assert.Equal(new[] { "start 1", "a Success", "start 2", "b NetworkError" }, events);
            Assert.Equal(ServerError.NetworkError, result);
            Assert.Same(tokens[0], tokens[1]);
            Assert.Equal(6UL, progress.TotalFiles);
            Assert.Equal(160UL, progress.TotalBytes);
        }

        private static DownloadParametersPackage Package(string name, uint files, ulong bytes, List<string> events)
        {
            return new DownloadParametersPackage
            {
                Manifest = new ManifestTree { TotalDataCount = files, TotalFileSize = bytes },
                ContextId = name[0] - 'a' + 1,
                DownloadCompletionCallback = status => events.Add(name + " " + status.ErrorCode)
            };
        }
    }
}
