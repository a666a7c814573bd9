/*
 * Defines the criteria filters for transaction properties. TransactionBaseImageQueryFilter spans
 * the base image's name, major version and minor version. The name and version filters derive from
 * it to keep its three fields and page getter, swap in their own field code, and hand
 * ApplyFilterInternal to a nested filter: a string filter for the name and an image-version filter
 * for the version. The machine-version filter applies ImageVersionQueryFilter to the transaction's
 * own version columns.
 */
using Ralsalia.Common.Filter;
using Ralsalia.Common;
using NHibernate.Dialect;
using NHibernate;
using NHibernate.Mapping;
using NHibernate.Criterion;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_ID)]
    public class TransactionIdQueryFilter : NumericQueryFilter
    {
        public TransactionIdQueryFilter()
            : base("id", ElementProperties.TRANSACTION_ID)
        {
            this.PageGetter = new TransactionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.TRANSACTION_BASE_IMAGE)]
    public class TransactionBaseImageQueryFilter : ThreeFieldsQueryFilter
    {
        public TransactionBaseImageQueryFilter()
            : base("id","baseImage.name", "baseImage.majorVersion",
            "baseImage.minorVersion", ElementProperties.TRANSACTION_BASE_IMAGE)
        {
            this.PageGetter = new TransactionBaseImagePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.TRANSACTION_BASE_IMAGE_NAME)]
    public class TransactionBaseImageNameQueryFilter : TransactionBaseImageQueryFilter
    {
        // inner class used to define the rules of the filter
        private readonly InnerTransactionBaseImageQueryFilter innerFilter =
            new InnerTransactionBaseImageQueryFilter();

        public TransactionBaseImageNameQueryFilter()
            : base()
        {
            // Overwrites the field code that the base constructor set. This filter registers under
            // its own code while keeping the base image fields and page getter.
            this.FieldCode = ElementProperties.TRANSACTION_BASE_IMAGE_NAME;
        }

        /// <summary>
        /// Goes through the inner filter's public ApplyFilter. The version filter below instead
        /// calls its inner filter's ApplyFilterInternal directly.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session,
            ICriteria criteria, QueryFilterOperator op, object value)
        {
            // act like regular string filter
            return this.innerFilter.ApplyFilter(session, criteria, op, value);
        }

        // class that is used to catch apply filter calls
        // and make sure that string operators are exposed by this filter
        private sealed class InnerTransactionBaseImageQueryFilter : StringQueryFilter
        {
            public InnerTransactionBaseImageQueryFilter()
                : base("baseImage.name", ElementProperties.TRANSACTION_BASE_IMAGE_NAME)
            {
            }
        }
    }

    // the image version of transaction filter
    [QueryFilterType(ElementProperties.TRANSACTION_BASE_IMAGE_VERSION)]
    public class TransactionBaseImageVersionQueryFilter : TransactionBaseImageQueryFilter
    {
        // inner class used to define the rules of the filter
        private readonly InnerTransactionBaseImageVersionQueryFilter innerFilter =
            new InnerTransactionBaseImageVersionQueryFilter();

        public TransactionBaseImageVersionQueryFilter() : base()
        {
            // Same field-code swap as the name filter, applied after the base constructor has run.
            this.FieldCode = ElementProperties.TRANSACTION_BASE_IMAGE_VERSION;
        }

        // just using the ImageVersion filter on base image and version
        public override ICriterion ApplyFilterInternal(ISession session,
            ICriteria criteria, QueryFilterOperator op, object value)
        {
            return this.innerFilter.ApplyFilterInternal(session, criteria, op, value);
        }

        public class InnerTransactionBaseImageVersionQueryFilter
            : ImageVersionQueryFilter
        {
            /// <summary>
            /// Passes baseImage.name as the first field, where the machine-version filter passes
            /// id.
            /// </summary>
            public InnerTransactionBaseImageVersionQueryFilter()
                : base("baseImage.name", "baseImage.majorVersion",
                "baseImage.minorVersion", ElementProperties.TRANSACTION_BASE_IMAGE_VERSION)
            {
            }
        }
    }

    [QueryFilterType(ElementProperties.TRANSACTION_MACHINE_VERSION)]
    public class TransactionMachineVersionQueryFilter : ImageVersionQueryFilter
    {
        /// <summary>
        /// This constructor sets no PageGetter, unlike the other filters in this file.
        /// </summary>
        public TransactionMachineVersionQueryFilter()
            : base("id","majorVersion","minorVersion",
            ElementProperties.TRANSACTION_MACHINE_VERSION)
        {
        }
    }
}
