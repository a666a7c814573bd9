using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Management.ClientLogic.Tests
{
    /// <summary>
    /// The console around the presenters: a snap-in whose loader runs the server calls at once, on
    /// the calling thread, and a management API double per test.
    /// </summary>
    internal class Console
    {
        public const string ServerIp = "server";

        public readonly Mock<IManagementSnapin> Snapin = new Mock<IManagementSnapin>();
        public readonly Mock<IManagementApi> Api = new Mock<IManagementApi>();
        public readonly List<Exception> Errors = new List<Exception>();

        public Console()
        {
            Snapin.Setup(s => s.Loader).Returns(new Loader(this));
            Snapin.Setup(s => s.ManagementApi(ServerIp)).Returns(Api.Object);
            Snapin.Setup(s => s.DoInvoke(It.IsAny<Delegate>())).Callback<Delegate>(d => d.DynamicInvoke());
            Snapin.Setup(s => s.DoAsynchronousInvoke(It.IsAny<Delegate>())).Callback<Delegate>(d => d.DynamicInvoke());
            ClientEnvironment.SetProvider(new ClientEnvironmentProvider(), new Mock<ITreeNodeFactory> { DefaultValue = DefaultValue.Mock }.Object);
            ClientEnvironment.SetFormFactory(Forms.Object);
        }

        /// <summary>
        /// The windows the presenters open; each one a double of its contract.
        /// </summary>
        public readonly Mock<IFormFactory> Forms = new Mock<IFormFactory> { DefaultValue = DefaultValue.Mock };

        public DialogListViewEnvironment Environment
        {
            get { return new DialogListViewEnvironment { ServerIP = ServerIp, Snapin = Snapin.Object }; }
        }

        /// <summary>
        /// Puts a list view double under a tree node of this console's server.
        /// </summary>
        public void PlaceUnderNode<TView>(Mock<TView> view) where TView : class, ITreeNodeView, IManagementView
        {
            var node = new Mock<ITreeNodeViewEnvironment>();
            node.Setup(n => n.ServerIP).Returns(ServerIp);
            node.Setup(n => n.Snapin).Returns(Snapin.Object);
            view.As<ITreeNodeView>().Setup(v => v.ViewEnvironment).Returns(node.Object);
            view.As<IManagementView>().Setup(v => v.ViewEnvironment).Returns(node.Object);
        }

        private class Loader : IManagementUiLoader
        {
            private readonly Console console;

            public Loader(Console console)
            {
                this.console = console;
            }

            public void ASyncInvoke<T>(string serverIp, Func<T> backgroundMethod, Action<T> foregroundMethod, Action<Exception> handleError, Action finallyAction)
            {
                T result;
                try
                {
                    result = backgroundMethod();
                }
                catch (Exception e)
                {
                    console.Errors.Add(e);
                    handleError(e);
                    return;
                }
                finally
                {
                    if (finallyAction != null) finallyAction();
                }
                if (foregroundMethod != null) foregroundMethod(result);
            }

            public void ASyncInvoke(string serverIp, Action action, Action method, Action<Exception> exception, Action finallyAction)
            {
                ASyncInvoke<object>(serverIp, () => { action(); return null; }, r => { if (method != null) method(); }, exception, finallyAction);
            }

            public event Action<IManagementSnapin, string> AfterLoad;
            public IManagementTreePresenter TreePresenter { get { return null; } }
            public IDictionary<string, IViewRequest> ViewRequest { get { return null; } }
            public ListUserSettings CreateViewSettings(string serverIp, Type viewType, int nodeItemId, IList<ColumnInfo> columnInfos, ElementProperties sortBy, ElementsOrder order, FilterExpression applicationFilter) { return null; }
            public ListUserSettings UserSettings(string serverIp, Type viewType, int nodeItemId) { return null; }
            public void InitRoot() { }
            public int PageSize { get { return 50; } }
            public void InitServer(string serverIp) { }
            public byte[] OnSaveCustomData() { return null; }
            public void OnLoadCustomData(byte[] data) { }
            public void OnShutdown() { }
            public IManagementApi GetDeviceDomain(string serverIp) { return null; }
            public void HandleLicenseFailure(object context) { }
        }
    }
}
