/*
 * Defines a base for volume list columns that show a byte count in gigabytes, and an extractor
 * that identifies a volume row by its integer Id.
 */
using System;
using System.ComponentModel;
using Management.ClientCommon;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;


namespace Ralsalia.Management.ClientLogic.Views
{
    #region Volumes View Columns
    [Serializable]
    public abstract class VolumeByteCountColumn : GenericColumnInfo<VolumeWithCvdCount>
    {
        protected VolumeByteCountColumn(ElementProperties property, int size, bool visible)
            : base(property, size, visible)
        {
            // The " (GB)" suffix is added to the header text once, at construction, after the base
            // constructor has set the display name.
            DisplayName += " (GB)";
        }

        /// <summary>
        /// Subclasses pass a raw byte count and get back the text formatted in GB units.
        /// </summary>
        protected static String CalculateValue(long value)
        {
            return ByteUtil.GetDisplayBytesString(value, ConvertType.GB);
        }

        /// <summary>
        /// The untyped row is cast to VolumeWithCvdCount, so any other object type throws
        /// InvalidCastException here.
        /// </summary>
        protected override string WrapCalculatePresentedString(object a)
        {
            return InnerCalculatePresentedString((VolumeWithCvdCount) a);
        }
    }

    class VolumeIdentityExtractor : IIdentityExtractor<VolumeWithCvdCount, int>
    {
        public int ExtractIdentity(VolumeWithCvdCount element)
        {
            return element.Id;
        }
    }
    #endregion
}
