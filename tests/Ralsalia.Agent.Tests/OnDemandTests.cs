using System.Collections.Generic;
using System.IO;
using Ralsalia.Agent.Streaming;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Xunit;

namespace Ralsalia.Agent.Tests
{
    public class OnDemandTests
    {
        [Fact]
        public void AnOnDemandFileIsCopiedToItsDuplicatesBeforeItIsReportedComplete()
        {
            using (var disk = new DiskFileSystem())
            {
                Directory.CreateDirectory(disk.Full(@"c:\docs"));
                File.WriteAllText(disk.Full(@"c:\docs\a.txt"), "content");
                var completed = new List<string>();
                var constructor = new OnDemandFileConstructor(disk, completed.Add, null, new Stub<IFileInfoCache>().Object);
                var copies = new CreateCopyInfo();
                copies.Copies.Add(new CreateCopyInfoElement(EntryType.File, @"c:\docs\a.txt"));
                copies.Copies.Add(new CreateCopyInfoElement(EntryType.File, @"c:\docs\b.txt"));
                constructor.AddDedupCopyInfo(@"c:\docs\a.txt", copies);

                constructor.HandleDataPartArrived(new FileProperties { path = @"c:\docs\a.txt", signature = new Signature(1, 1), size = 7 });

                Assert.Equal(new[] { @"c:\docs\b.txt", @"c:\docs\a.txt" }, completed);
                Assert.Equal("content", File.ReadAllText(disk.Full(@"c:\docs\b.txt")));
            }
        }
    }
}
