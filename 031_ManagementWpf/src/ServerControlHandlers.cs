namespace Management.Wpf
{
    using Ralsalia.Common;
    using Ralsalia.Common.Resources.DisplayEnums;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common.DisplayEnum;

    [ColumnFilterType(ElementProperties.ArchiveServerId)]
    public class ServerIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerId; } }
    }

    [ColumnFilterType(ElementProperties.ArchiveServerName)]
    public class ServerNameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerName; } }
    }

    /// <summary>
    /// Uptime is a duration and uses the time span editor.
    /// </summary>
    [ColumnFilterType(ElementProperties.ArchiveServerUptime)]
    public class ServerUptimeControlHandler : TimeSpanControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerUptime; } }
    }

    [ColumnFilterType(ElementProperties.ArchiveServerConnections)]
    public class ServerConnectionsControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerConnections; } }
    }

    [ColumnFilterType(ElementProperties.ArchiveServerMaxConnections)]
    public class ServerMaxConnectionsControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerMaxConnections; } }
    }

    /// <summary>
    /// The up state uses a dedicated up/down editor instead of the yes/no editor used for SSL
    /// below.
    /// </summary>
    [ColumnFilterType(ElementProperties.ArchiveServerUp)]
    public class ServerUpControlHandler : UpDownControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerUp; } }
    }

    /// <summary>
    /// CPU takes whole numbers, while the memory and RAM columns below take decimals.
    /// </summary>
    [ColumnFilterType(ElementProperties.ArchiveServerCPU)]
    public class ServerCpuControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerCPU; } }
    }

    [ColumnFilterType(ElementProperties.ArchiveServerUsedMemory)]
    public class ServerUsedMemoryControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerUsedMemory; } }
    }

    [ColumnFilterType(ElementProperties.ArchiveServerTotalRAM)]
    public class ServerTotalRamControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerTotalRAM; } }
    }

    /// <summary>
    /// The SSL flag is a plain yes/no choice, so it has no separate no-value state.
    /// </summary>
    [ColumnFilterType(ElementProperties.ArchiveServerUseSSL)]
    public class ServerUseSslControlHandler : BoolControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerUseSSL; } }        
    }

    /// <summary>
    /// The port is entered as a whole number. No range limit is applied in this class.
    /// </summary>
    [ColumnFilterType(ElementProperties.ArchiveServerPort)]
    public class ServerPortControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerPort; } }
    }

    /// <summary>
    /// Certificate subject and issuer are matched as free text.
    /// </summary>
    [ColumnFilterType(ElementProperties.ArchiveServerCertSubject)]
    public class ServerCertSubControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerCertSubject; } }
    }

    [ColumnFilterType(ElementProperties.ArchiveServerCertIssuer)]
    public class ServerCertIssuerControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerCertIssuer; } }
    }

    [ColumnFilterType(ElementProperties.ArchiveServerVersion)]
    public class ServerVersionControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.ArchiveServerVersion; } }
    }
}
