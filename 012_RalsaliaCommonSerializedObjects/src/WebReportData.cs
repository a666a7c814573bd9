/*
 * Holds one dated row of report figures: an ID, a Created time and four integer counts, each
 * behind a virtual property that stores and returns its value unchanged. It has no serialization
 * attributes and no equality override, and Created is a non-nullable DateTime that reads as
 * DateTime.MinValue until it is set.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    public class WebReportData
    {
        private long id;
        private DateTime created;
        private int cvdInCE;
        private int totalCECVD;
        private int totalMigratedCvd;
        private int totalProvisionedCvd;

        /// <remarks/>
        public virtual System.Int64 ID
        {
            get { return this.id; }
            set { this.id = value; }
        }

        /// <remarks/>
        public virtual DateTime Created
        {
            get { return this.created; }
            set { this.created = value; }
        }

        /// <remarks/>
        public virtual int CvdInCE
        {
            get { return this.cvdInCE; }
            set { this.cvdInCE = value; }
        }

        /// <remarks/>
        public virtual int TotalCE
        {
            // The property TotalCE reads and writes the field totalCECVD; the two names differ.
            get { return this.totalCECVD; }
            set { this.totalCECVD = value; }
        }

        /// <remarks/>
        public virtual int TotalMigratedCvd
        {
            get { return totalMigratedCvd; }
            set { totalMigratedCvd = value; }
        }

        /// <summary>
        /// Number of CVD's that where provisioned in the given date.
        /// </summary>
        public virtual int TotalProvisionedCvd {
            get { return totalProvisionedCvd; }
            set { totalProvisionedCvd = value; }
        }
    }
}
