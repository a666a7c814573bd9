namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Marks the console tree nodes that views navigate to (GoToNode, GoToView, GetNode). The
    /// console names several nodes in more than one way; those names share the value of the node
    /// that the tree creates, so navigating by any of them finds that node.
    /// </summary>
    public enum NodeType
    {
        Undefined,
        Root,
        RootNode,
        Cvd,
        Collection,
        WorstCvdOffenders,
        Assigned,
        InventoryPending,
        Reference,
        LayerAssignment,
        Role,
        Folder,
        PolicyFoldersNodeType,
        CvdIntegrityReport,
        LayerIntegrityReport,
        SystemLog,
        TransactionLog,
        Proxy,
        TasksContainer,
        Archive,
        ReportView,
        ClientVersionDistributionView,

        CVD = Cvd,
        CvdNode = Cvd,
        CvdRegular = Cvd,
        ActiveCVDsForDevice = Cvd,
        ReferenceCVD = Reference,
        RefCvdNode = Reference,
        CvdReferenceRegular = Reference,
        Information = Assigned,
        DeviceOptions = InventoryPending,
        Pending = InventoryPending,
        Device = Proxy,
        ProxyInfo = Proxy,
        BIAssign = LayerAssignment,
        Assignments = LayerAssignment,
        AssignmentsList = LayerAssignment,
        Event = SystemLog,
        EventsView = SystemLog,
        TransactionsCompliance = TransactionLog,
        Tasks = TasksContainer,
        TasksView = TasksContainer
    }
}
