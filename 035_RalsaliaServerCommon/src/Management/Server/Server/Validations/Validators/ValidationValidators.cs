/*
 * Two validators, each tied by attributes to a ValidatorType named in Regulator's lists and to a
 * problem code, turn a ValidationDataInfo into a list of ValidationProblem entries. One adds a
 * blocking problem when the CVD OS is 32-bit and the device has a GPT system partition. The other
 * reports any missing fetch flag as a single data-retrieval problem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    [Validation(ValidatorType.BlockOnLackOfBitsOnGpt)]
    [ValidationDescription(ValidationProblemCode.BootIsNotGpt)]
    public class BlockOnLackOfBitsOnGptValidator : BlockingValidator
    {
        /// <summary>
        /// Reports unmet prerequisites when either the device or the CVD fetch flag is missing.
        /// InnerValidate dereferences both validationData.Cvd and validationData.Device.
        /// </summary>
        protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
        {
            return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceFetched) ||
                   FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched);
        }

        public override NeededDataFlags DataNeeded
        {
            get { return NeededDataFlags.NeedDeviceMachineInventory; }
        }

        protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            var result = new List<ValidationProblem>();
            // Only a 32-bit CVD OS is checked. A null inventory or null FixedDrives gives an empty
            // result rather than a problem. Any stops at the first match, so two GPT system drives
            // still give a single problem.
            if (OsVersionUtils.IsOs32Bit((OSVersion)validationData.Cvd.OSVersion))
            {
                var inv = validationData.Device.Characteristics.MachineInventory;
                if (inv != null)
                {
                    var drives = inv.FixedDrives;
                    if (drives != null && drives.Any(IsSystemGptPartition))
                    {
                        result.Add(new ValidationProblem
                        {
                            Blocking = true,
                            Code = ValidationProblemCode.BootIsNotGpt
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Matches only a drive that is both the system partition and GPT-styled. An MBR system
        /// partition or a GPT data drive does not match.
        /// </summary>
        private static bool IsSystemGptPartition(DriveInformation driveInfo)
        {
            return driveInfo.IsSystemPartition &&
                   driveInfo.PartitionStyle == (int)PartitionStyle.PARTITION_STYLE_GPT;
        }
    }

    [ValidationDescription(ValidationProblemCode.RetrieveDataFailed)]
    [Validation(ValidatorType.BlockOnFailedToReadDataFromDatabase)]
    public class BlockOnNotAllDataFetchedValidator : BlockingValidator
    {
        /// <summary>
        /// Appends a space and the id to the running string. With the empty seed, ids 3 and 7
        /// become " 3 7", including the leading space.
        /// </summary>
        private static readonly Func<string, int, string> cbk = (current, imageId) => current + " " + imageId;
        protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
        {
            // Always false, so this validator never skips for missing data; catching missing fetch
            // flags is its whole check.
            return false;
        }

        protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            // Any of the three missing flags produces one problem. The key and arguments then
            // describe the invalid base and app layers, not which flag was missing.
            if (FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched) ||
                FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceFetched) ||
                FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched))
            {
                return new List<ValidationProblem> { new ValidationProblem
                {
                    Blocking = IsBlocking,
                    Code = ValidationProblemCode.RetrieveDataFailed,
                    TitleKey = this.GetErrorKey(validationData),
                    TitleArguments = this.GetErrorArgs(validationData)
                } };
            }

            return BaseValidator<ValidationDataInfo>.NoProblems;
        }

        private string GetErrorKey(ValidationDataInfo validationData)
        {
            // If neither layer is flagged invalid, the final branch runs. For example, a missing
            // device fetch with valid layers still yields the app-layer key.
            if (validationData.InvalidBaseLayer && validationData.InvalidAppLayers.Any())
            {
                return "UnableToRetriveBaseLayerAndAppLayerFromDb";
            }
            else if (validationData.InvalidBaseLayer)
            {
                return "UnableToRetrieveBaseLayerFromDb";
            }
            else
            {
                return "UnableToRetrieveAppLayerFromDb";
            }
        }

        private string[] GetErrorArgs(ValidationDataInfo validationData)
        {

            // With no invalid app layers this returns an empty array, not an array holding an
            // empty string.
            if (validationData.InvalidAppLayers.Any())
            {
                var all = validationData.InvalidAppLayers.Aggregate(
                    "",
                    cbk);
                return new string[] { all };
            }

            return new string[] { };
        }
    }
}
