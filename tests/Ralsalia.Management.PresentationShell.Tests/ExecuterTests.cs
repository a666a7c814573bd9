using System;
using System.ServiceModel;
using System.Threading;
using Management.ClientCommon;
using Moq;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common;
using Xunit;

namespace Ralsalia.Management.PresentationShell.Tests
{
    /// <summary>
    /// The console double runs what Executer hands to the UI thread at once.
    /// </summary>
    public class ExecuterTests : IDisposable
    {
        private readonly Mock<IManagementConsole> console = new Mock<IManagementConsole>();
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private readonly Executer executer;

        public ExecuterTests()
        {
            console.Setup(c => c.DoInvoke(It.IsAny<Delegate>(), It.IsAny<object[]>()))
                .Callback<Delegate, object[]>((d, args) => d.DynamicInvoke(args));
            console.Setup(c => c.DoInvoke(It.IsAny<Delegate>())).Callback<Delegate>(d => d.DynamicInvoke());
            executer = new Executer(console.Object);
            executer.Start();
        }

        public void Dispose()
        {
            executer.Stop();
        }

        [Fact]
        public void BackgroundResultReachesTheForegroundOnAnotherThread()
        {
            int caller = Thread.CurrentThread.ManagedThreadId, worker = 0, shown = 0;

            executer.ASyncInvoke<int>(null, () => { worker = Thread.CurrentThread.ManagedThreadId; return 42; },
                v => shown = v, e => { }, () => done.Set());

            Assert.True(done.WaitOne(5000));
            Assert.Equal(42, shown);
            Assert.NotEqual(caller, worker);
        }

        [Fact]
        public void FailureGoesToTheErrorHandlerAndLicenseFaultToTheConsole()
        {
            Exception error = null;
            executer.ASyncInvoke(null, () => { throw new InvalidOperationException("down"); }, () => { }, e => error = e, () => done.Set());
            Assert.True(done.WaitOne(5000));
            Assert.Equal("down", error.Message);

            done.Reset();
            error = null;
            var context = new object();
            executer.ASyncInvoke(context, () => { throw new FaultException<LicenseFault>(new LicenseFault(LicenseFaultCode.LICENSE_EXPIRED)); },
                () => { }, e => error = e, () => done.Set());
            Assert.True(done.WaitOne(5000));
            Assert.Null(error);
            console.Verify(c => c.HandleLicenseFailure(context));
        }

        [Fact]
        public void StoppedPoolRefusesWork()
        {
            var pool = new ManagedThreadPool(1);
            pool.Stop();
            Assert.Throws<InvalidOperationException>(() => pool.Enqueue(() => { }));
        }
    }
}
