namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    public static class MissingDriversUtils
    {
        /// <summary>
        /// Without the base layer's driver bundle nothing tells which devices the layer supports.
        /// </summary>
        public static bool NoBaseLayerDriverBundle(ValidationDataInfo validationData)
        {
            return validationData.DesiredBaseLayerDriverBundle == null;
        }
    }
}
