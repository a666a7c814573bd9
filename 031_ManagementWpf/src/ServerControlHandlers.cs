/*
 * Declares the filter handlers for server columns, each tying one ElementProperties code to a base
 * handler by value kind. The kinds are integers, floats, strings, a time span, a bool and an
 * up/down state. No class overrides anything but FieldCode. In every class FieldCode returns the
 * same code as its ColumnFilterType attribute, so the attribute and the override change together.
 */
namespace Management.Wpf
{
    using Ralsalia.Common;
    using Ralsalia.Common.Resources.DisplayEnums;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common.DisplayEnum;

    [ColumnFilterType(ElementProperties.SERVER_ID)]
    public class ServerIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_ID; } }
    }

    [ColumnFilterType(ElementProperties.SERVER_NAME)]
    public class ServerNameControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_NAME; } }
    }

    /// <summary>
    /// Uptime is a duration column and uses TimeSpanControlHandler, the same base as the
    /// transaction duration column.
    /// </summary>
    [ColumnFilterType(ElementProperties.SERVER_UPTIME)]
    public class ServerUptimeControlHandler : TimeSpanControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_UPTIME; } }
    }

    [ColumnFilterType(ElementProperties.SERVER_CONNECTIONS)]
    public class ServerConnectionsControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_CONNECTIONS; } }
    }

    [ColumnFilterType(ElementProperties.SERVER_MAX_CONNECTIONS)]
    public class ServerMaxConnectionsControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_MAX_CONNECTIONS; } }
    }

    /// <summary>
    /// The up column uses UpDownControlHandler, which no other column in these files uses. The SSL
    /// column below takes the plain bool handler instead.
    /// </summary>
    [ColumnFilterType(ElementProperties.SERVER_UP)]
    public class ServerUpControlHandler : UpDownControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_UP; } }
    }

    /// <summary>
    /// CPU is filtered as an integer, while used memory and total RAM just below are filtered
    /// through the float handler.
    /// </summary>
    [ColumnFilterType(ElementProperties.SERVER_CPU)]
    public class ServerCpuControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_CPU; } }
    }

    [ColumnFilterType(ElementProperties.SERVER_USED_MEMORY)]
    public class ServerUsedMemoryControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_USED_MEMORY; } }
    }

    [ColumnFilterType(ElementProperties.SERVER_TOTAL_RAM)]
    public class ServerTotalRamControlHandler : NumericFloatControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_TOTAL_RAM; } }
    }

    [ColumnFilterType(ElementProperties.SERVER_USE_SSL)]
    public class ServerUseSslControlHandler : BoolControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_USE_SSL; } }        
    }

    /// <summary>
    /// The port is an integer column.
    /// </summary>
    [ColumnFilterType(ElementProperties.SERVER_PORT)]
    public class ServerPortControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_PORT; } }
    }

    /// <summary>
    /// Certificate subject and issuer are both filtered as strings.
    /// </summary>
    [ColumnFilterType(ElementProperties.SERVER_CERTIFICATE_SUB)]
    public class ServerCertSubControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_CERTIFICATE_SUB; } }
    }

    [ColumnFilterType(ElementProperties.SERVER_CERTIFICATE_ISSUER)]
    public class ServerCertIssuerControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_CERTIFICATE_ISSUER; } }
    }

    [ColumnFilterType(ElementProperties.SERVER_VERSION)]
    public class ServerVersionControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.SERVER_VERSION; } }
    }
}
