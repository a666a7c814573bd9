/*
 * Checks migration and apply-migration arguments before any server work, throwing
 * ArgumentException on the first problem found. Validate runs the target, base layer and app layer
 * checks in that order, so a bad target is reported even when the layers are also bad.
 * ValidateAssignedCvds covers the separate apply path.
 */
namespace Web.Management.MirageApi.Core
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common.Logger;
    using Types;
    using System.Linq;

    public class MigrationValidator
    {
        public static void Validate(MigrationTarget[] migrationTargets, ImageId baseLayerId, ImageId[] appLayerIds)
        {
            ValidateTargets(migrationTargets);
            ValidateBaseLayer(baseLayerId);
            ValidateAppLayer(appLayerIds);
        }


        /// <summary>
        /// Rejects a null or empty array and any null element; the id values themselves are not
        /// range-checked here.
        /// </summary>
        public static void ValidateAssignedCvds(Id[] cvdIds)
        {
            if (cvdIds == null || cvdIds.Length == 0)
            {
                throw new ArgumentException(Strings.NullEmptyIdNotAllowed, "cvdIds");
            }

            foreach (Id id in cvdIds)
            {
                if (id == null)
                {
                    throw new ArgumentException(Strings.CvdIdMustHasIdValue, "cvdIds");
                }
            }
        }

        /// <summary>
        /// Requires a non-empty array, a CvdId and an identity for each target, a complete
        /// identity, and no repeated CvdId value.
        /// </summary>
        private static void ValidateTargets(MigrationTarget[] migrationTargets)
        {
            if (migrationTargets == null || migrationTargets.Length == 0)
            {
                throw new ArgumentException(Strings.NullEmptyTargetNotAllowed, "migrationTargets");
            }

            foreach (var target in migrationTargets)
            {
                if (target.CvdId == null || target.IdentityInfo == null)
                {
                    throw new ArgumentException(Strings.CvdIdAndIdentityCannotBeNull, "migrationTargets");
                }

                ValidateMachineIdentity(target.IdentityInfo, target.CvdId, "migrationTargets");
            }

            // Duplicates are found by value: for ids [4,8,4], the set already holds 4 and 8 when
            // the second 4 arrives, so the DupCvdId message names 4.
            var cvdIds = migrationTargets.Select(target => target.CvdId.IdValue).ToArray();
            ISet<long> cvdIdSet = new SortedSet<long>();
            foreach (long cvdId in cvdIds)
            {
                if (cvdIdSet.Contains(cvdId))
                {
                    throw new ArgumentException(string.Format(Strings.DupCvdId, cvdId), "migrationTargets");
                }
                else
                {
                    cvdIdSet.Add(cvdId);
                }
            }
        }

        /// <summary>
        /// Domain members need a domain name, a user and a password; any other target needs only
        /// the workgroup name. The CvdId value goes into the message to show which target failed.
        /// </summary>
        private static void ValidateMachineIdentity(MachineIdentityInfo identityInfo, Id cvdId, string parameterName = "migrationTargets")
        {
            if (identityInfo.DomainMember)
            {
                if (string.IsNullOrEmpty(identityInfo.DomainOrWorkgroupName)
                    || string.IsNullOrEmpty(identityInfo.User)
                    || string.IsNullOrEmpty(identityInfo.Password))
                {
                    throw new ArgumentException(string.Format(Strings.DomainUserPassCannotBeEmtpy, cvdId.IdValue), parameterName);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(identityInfo.DomainOrWorkgroupName))
                {
                    throw new ArgumentException(string.Format(Strings.DomainCannotBeEmpty, cvdId.IdValue), parameterName);
                }
            }
        }

        /// <summary>
        /// The checks run in order and stop at the first failure.
        /// </summary>
        private static void ValidateBaseLayer(ImageId baseLayerId)
        {
            if (baseLayerId == null)
            {
                throw new ArgumentException(Strings.BaseLayerNeeded, "baseLayerId");
            }
            if (baseLayerId.Id == null)
            {
                throw new ArgumentException(Strings.BaseLayerIdCannotBeNull, "baseLayerId");
            }
            // Id values are longs, but layer ids must fit an int: 2147483647 passes and 2147483648
            // is rejected. Negative values are not caught here.
            if (baseLayerId.Id.IdValue > Int32.MaxValue)
            {
                throw new ArgumentException(string.Format(Strings.InvalidBaseLayerId, baseLayerId.Id.IdValue), "baseLayerId");
            }
            if (baseLayerId.Version == null)
            {
                throw new ArgumentException(Strings.BaseLayerVersionCannotBeNull, "baseLayerId");
            }
        }

        private static void ValidateAppLayer(ImageId[] appLayerIds)
        {
            // A null array means there are no app layers and passes; ParseMigrationParameters
            // turns it into an empty list. An empty array also passes.
            if (appLayerIds == null)
            {
                return;
            }

            // Each entry gets the same null, int-range and version checks as the base layer.
            foreach (ImageId appImageId in appLayerIds)
            {
                if (appImageId == null)
                {
                    throw new ArgumentException(Strings.NullAppLayerImageNotAllowed, "appLayerIds");
                }
                if (appImageId.Id == null)
                {
                    throw new ArgumentException(Strings.AppLayerIdCannotBeNull, "appLayerIds");
                }
                if (appImageId.Id.IdValue > Int32.MaxValue)
                {
                    throw new ArgumentException(string.Format(Strings.InvalidAppLayerIdValue, appImageId.Id.IdValue), "appLayerIds");
                }
                if (appImageId.Version == null)
                {
                    throw new ArgumentException(Strings.AppLayerVersionCannotBeNull, "appLayerIds");
                }
            }
        }
    }
}
