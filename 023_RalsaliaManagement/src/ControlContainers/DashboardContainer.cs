namespace Ralsalia.Management.ControlContainers
{
    /// <summary>
    /// Hosts the WPF dashboard in the console's result pane, filling it.
    /// </summary>
    public class DashboardContainer : ElementHostContainer
    {
        public DashboardContainer()
            : base(new global::Management.Dashboard.DashBoard())
        {
        }
    }
}
