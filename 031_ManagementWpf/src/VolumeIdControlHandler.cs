/*
 * Binds the volume id column code to the integer filter handler through both the attribute and
 * FieldCode.
 */
namespace Management.Wpf
{
    using Ralsalia.Common;

    [ColumnFilterType(ElementProperties.VOLUME_ID)]
    public class VolumeIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.VOLUME_ID; } }
    }
}
