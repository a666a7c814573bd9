namespace Management.Wpf
{
    using Ralsalia.Common;

    /// <summary>
    /// The volume id filter takes a whole number.
    /// </summary>
    [ColumnFilterType(ElementProperties.VolumeId)]
    public class VolumeIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.VolumeId; } }
    }
}
