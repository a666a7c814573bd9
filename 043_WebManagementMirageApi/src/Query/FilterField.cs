/*
 * Lists the fields a query filter can target and attaches metadata to each one through attributes.
 * AllowedValueFilter lists the filter types that may be used with the field, and
 * ExpectedFilterValueType names the type of its value. ExpectedIdValueType gives the numeric type
 * behind an Id value, and ExpectedFilterValueStrings names a type that lists the string values.
 * Members up to BASE_IMAGE_LAYER_NAME are numbered implicitly from 0, and later members carry
 * explicit values. Free-text fields allow equals, not-equals, begins-with, ends-with and contains,
 * while identifier, enum and boolean fields allow at most equals and not-equals.
 */
using System;
using System.Runtime.Serialization;
using DocAttributes;
using Web.Management.MirageApi.Core;
using Web.Management.MirageApi.Types;

namespace Web.Management.MirageApi.Query
{
    /// <summary>
    /// Serialized under the query namespace, and every member is marked EnumMember, so each one is
    /// part of the contract by name.
    /// </summary>
    [DataContract(Namespace = Constants.NamespaceQuery)]
    public enum FilterField
    {
        /// <summary>
        /// Value 0, so default(FilterField) is NULL; it carries no filter attributes and names no
        /// target.
        /// </summary>
        [EnumMember]
        NULL,
        /// <summary>
        /// Identifier fields take an Id value; here the Id wraps an int, and only equals and
        /// not-equals are allowed.
        /// </summary>
        [EnumMember]
        [ExpectedIdValueType(typeof(int))]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(Id))]
        VOLUME_ID,
        /// <summary>
        /// A free-text string field, so all five string operators are allowed.
        /// </summary>
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        VOLUME_NAME,
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        VOLUME_PATH,
        /// <summary>
        /// Unlike VOLUME_ID, this Id wraps a long, so the two identifier kinds have different
        /// numeric types.
        /// </summary>
        [EnumMember]
        [ExpectedIdValueType(typeof(long))]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(Id))]
        DEVICE_ID,
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        DEVICE_NAME,
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        DEVICE_USER_NAME,
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        DEVICE_MODEL_NAME,
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        DEVICE_VENDOR_NAME,
        /// <summary>
        /// Obsolete, and its value is the OsVersion enum; DEVICE_OS (6101) instead takes a string
        /// whose values are listed by OsVersionStrings.
        /// </summary>
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(OsVersion))]
        [Obsolete]
        DEVICE_OS_VERSION,
        /// <summary>
        /// A boolean field whose conversion attribute pairs true with 0 and false with 1, so the
        /// usual 1/0 mapping does not apply.
        /// </summary>
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(bool))]
        [BooleanValueConversion(TrueValue = 0, FalseValue = 1)]
        DEVICE_CONNECTION_STATE,
        [EnumMember]
        [ExpectedIdValueType(typeof(long))]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(Id))]
        CVD_ID,
        /// <summary>
        /// The only field marked ValueAllowNull.Nullable, so a null Id is declared as an accepted
        /// value here; every other field keeps the NotNull default.
        /// </summary>
        [EnumMember]
        [ExpectedIdValueType(typeof(long))]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(Id), ValueAllowNull.Nullable)]
        CVD_DEVICE_ID,
        [EnumMember]
        [ExpectedIdValueType(typeof(int))]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(Id))]
        CVD_POLICY_ID,
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        CVD_NAME,
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        CVD_USER_NAME,
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        CVD_POLICY_NAME,
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(bool))]
        [BooleanValueConversion(TrueValue = 0, FalseValue = 1)]
        CVD_DEVICE_CONNECTION_STATE,
        /// <summary>
        /// Obsolete and typed as the ClientState enum; CVD_CLIENT_STATE (4102) is a string field
        /// listed by ClientStateStrings.
        /// </summary>
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(ClientState))]
        [Obsolete]
        CVD_DEVICE_CLIENT_STATUS,
        /// <summary>
        /// A numeric long field, but it allows only equals and not-equals, with no range
        /// comparisons.
        /// </summary>
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(long))]
        CVD_PROGRESS,
        /// <summary>
        /// Allows only equals, not even not-equals, and takes an ImageVersion value.
        /// </summary>
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals))]
        [ExpectedFilterValueType(typeof(ImageVersion))]
        CVD_MACHINE_VERSION,
        [EnumMember]
        [ExpectedIdValueType(typeof(int))]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(Id))]
        POLICY_ID,
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        POLICY_NAME,
        [EnumMember]
        [ExpectedIdValueType(typeof(int))]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(Id))]
        BASE_IMAGE_LAYER_ID,
        /// <summary>
        /// A plain int value rather than an Id, although it sits beside BASE_IMAGE_LAYER_ID.
        /// </summary>
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(int))]
        BASE_IMAGE_LAYER_TYPE,
        /// <summary>
        /// The last implicitly numbered member, with value 25; inserting a member anywhere above it
        /// renumbers every implicit member after the insertion point.
        /// </summary>
        [EnumMember]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        BASE_IMAGE_LAYER_NAME,

        // V 5.3

        [EnumMember]
        [ExpectedFilterValueType(typeof(ImageId))]
        [SinceAttribute("5.3.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        POLICY_IMAGEID = 2101,
        /// <summary>
        /// Explicit values group fields by prefix in their thousands digit: 2101 for POLICY, 3101
        /// for BASE_IMAGE_LAYER, 4101 to 4103 for CVD, 5101 to 5103 for COLLECTION, 6101 for
        /// DEVICE, 7101 for download-only migration and 8101 to 8108 for ASSIGNMENT.
        /// </summary>
        [EnumMember]
        [ExpectedFilterValueType(typeof(ImageId))]
        [SinceAttribute("5.3.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        BASE_IMAGE_LAYER_IMAGEID = 3101,
        [EnumMember]
        [ExpectedFilterValueType(typeof(ImageId))]
        [SinceAttribute("5.3.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        CVD_POLICY_IMAGEID = 4101,
        /// <summary>
        /// Typed as a string, with ClientStateStrings naming the type that lists its values.
        /// </summary>
        [EnumMember]
        [SinceAttribute("5.3.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(string))]
        [ExpectedFilterValueStrings(typeof(ClientStateStrings))]
        CVD_CLIENT_STATE = 4102,
        /// <summary>
        /// A CVD-side operating-system field whose string values are listed by OsVersionStrings,
        /// the same list that DEVICE_OS uses.
        /// </summary>
        [EnumMember]
        [SinceAttribute("5.3.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(string))]
        [ExpectedFilterValueStrings(typeof(OsVersionStrings))]
        CVD_DEVICE_OS = 4103,
        /// <summary>
        /// The collection identifier is an Id that wraps an int, like the policy and layer
        /// identifiers.
        /// </summary>
        [EnumMember]
        [ExpectedIdValueType(typeof(int))]
        [SinceAttribute("5.3.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(Id))]
        COLLECTION_ID = 5101,
        [EnumMember]
        [SinceAttribute("5.3.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        COLLECTION_NAME = 5102,
        [EnumMember]
        [SinceAttribute("5.3.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterEndsWith), typeof(QueryFilterContains))]
        [ExpectedFilterValueType(typeof(string))]
        COLLECTION_DESCRIPTION = 5103,
        /// <summary>
        /// A device operating-system field typed as a string and listed by OsVersionStrings, unlike
        /// the obsolete DEVICE_OS_VERSION enum field.
        /// </summary>
        [EnumMember]
        [SinceAttribute("5.3.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(string))]
        [ExpectedFilterValueStrings(typeof(OsVersionStrings))]
        DEVICE_OS = 6101,
        /// <summary>
        /// Allows only equals; its string values are listed by DownloadOnlyMigrationStatus.
        /// </summary>
        [EnumMember]
        [SinceAttribute("5.3.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals))]
        [ExpectedFilterValueType(typeof(string))]
        [ExpectedFilterValueStrings(typeof(DownloadOnlyMigrationStatus))]
        DOWNLOAD_ONLY_MIGRATION_STATUS = 7101,

        // V 5.5

        [EnumMember]
        [SinceAttribute("5.5.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(Id))]
        [ExpectedIdValueType(typeof(long))]
        ASSIGNMENT_CVD_ID = 8101,
        /// <summary>
        /// Allows the same five string operators as the other text fields, written here in a
        /// different order.
        /// </summary>
        [EnumMember]
        [SinceAttribute("5.5.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterContains), typeof(QueryFilterEndsWith))]
        [ExpectedFilterValueType(typeof(string))]
        ASSIGNMENT_CVD_NAME = 8102,
        [EnumMember]
        [SinceAttribute("5.5.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterContains), typeof(QueryFilterEndsWith))]
        [ExpectedFilterValueType(typeof(string))]
        ASSIGNMENT_LAYER_NAME = 8103,
        [EnumMember]
        [SinceAttribute("5.5.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals), typeof(QueryFilterBeginsWith), typeof(QueryFilterContains), typeof(QueryFilterEndsWith))]
        [ExpectedFilterValueType(typeof(string))]
        ASSIGNMENT_USERNAME = 8104,
        /// <summary>
        /// Status, type and task-name fields are strings with only equality operators, listed by
        /// AssignmentStatus, AssignmentType and TaskName respectively.
        /// </summary>
        [EnumMember]
        [SinceAttribute("5.5.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(string))]
        [ExpectedFilterValueStrings(typeof(AssignmentStatus))]
        ASSIGNMENT_STATUS = 8105,
        [EnumMember]
        [SinceAttribute("5.5.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(string))]
        [ExpectedFilterValueStrings(typeof(AssignmentType))]
        ASSIGNMENT_TYPE = 8106,
        [EnumMember]
        [SinceAttribute("5.5.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(string))]
        [ExpectedFilterValueStrings(typeof(TaskName))]
        ASSIGNMENT_TASK_NAME = 8107,
        /// <summary>
        /// The last member; a member appended after it without an explicit value would take 8109.
        /// </summary>
        [EnumMember]
        [SinceAttribute("5.5.0")]
        [AllowedValueFilter(typeof(QueryFilterEquals), typeof(QueryFilterNotEquals))]
        [ExpectedFilterValueType(typeof(Id))]
        [ExpectedIdValueType(typeof(long))]
        ASSIGNMENT_ID = 8108
    }
}
