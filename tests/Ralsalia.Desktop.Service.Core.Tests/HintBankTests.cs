using System;
using System.Collections.Generic;
using System.Threading;
using Moq;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Xunit;

namespace Ralsalia.Desktop.Service.Core.Tests
{
    /// <summary>
    /// A world whose hint files are lists in memory, keyed by the special path's name; the service
    /// is not after boot and has no hint limit.
    /// </summary>
    public class HintWorld : T, IHintFile
    {
        private readonly Dictionary<string, List<Hint>> files = new Dictionary<string, List<Hint>>();
        private List<Hint> openFile;

        public HintWorld() { SetWorld(this); }

        public override void MonitorEnter(object obj) { Monitor.Enter(obj); }
        public override void MonitorExit(object obj) { Monitor.Exit(obj); }
        public override IContainer GetContainer() { return Mock.Of<IContainer>(c => c.AfterBoot == false); }
        public override IConfiguration GetConfiguration() { return Mock.Of<IConfiguration>(); }

        public override IPathLore GetPathLore()
        {
            var lore = new Mock<IPathLore>();
            lore.Setup(l => l.GetPath(It.IsAny<SpecialPath>())).Returns<SpecialPath>(p => p.ToString());
            return lore.Object;
        }

        public override IWin32FileSystem GetWin32FileSystem()
        {
            var fileSystem = new Mock<IWin32FileSystem>();
            fileSystem.Setup(f => f.DeleteFile(It.IsAny<string>())).Callback<string>(p => files.Remove(p));
            fileSystem.Setup(f => f.MoveFile(It.IsAny<string>(), It.IsAny<string>()))
                .Callback<string, string>((from, to) => { files[to] = files[from]; files.Remove(from); });
            return fileSystem.Object;
        }

        public override IHintFile OpenHintFile(string path)
        {
            if (!files.ContainsKey(path))
            {
                files[path] = new List<Hint>();
            }
            openFile = files[path];
            return this;
        }

        public override void ReadAllHints(string path, Action<Hint> action)
        {
            if (files.ContainsKey(path))
            {
                new List<Hint>(files[path]).ForEach(action);
            }
        }

        public void AppendHints(ICollection<Hint> hints) { openFile.AddRange(hints); }
        public void AppendHint(Hint hint) { openFile.Add(hint); }
        public uint NumHints { get { return 0; } }
        public void Dispose() { }
    }

    [Collection("World")]
    public class HintBankTests
    {
        private static Hint[] Hint(DriverConstants.HintType type)
        {
            return new[] { new Hint(@"C:\a.txt", type, 5) };
        }

        [Fact]
        public void AFileOpenedDuringARoundAndClosedAfterARollbackIsNoLongerCarried()
        {
            new HintWorld();
            var bank = new HintBank();
            bank.Withdraw();
            bank.Add(Hint(DriverConstants.HintType.MR_HINT_TYPE_OPEN));
            bank.Dismiss();
            bank.Rollback();
            bank.Add(Hint(DriverConstants.HintType.MR_HINT_TYPE_CLOSE));
            bank.Withdraw();
            bank.Dismiss();

            Assert.Empty(bank.Withdraw().hints);
        }
    }
}
