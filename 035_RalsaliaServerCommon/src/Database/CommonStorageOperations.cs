/*
 * Builds NHibernate criteria queries that look up base images by id or by name and version. It
 * also reads and rewrites which app layers a CVD has in its enforced or pending state.
 * UpdateCvdLayers is the write path: it loads the CVD and records the new base image on it through
 * CvdSetBaseImage and SetEnforceTimestamp. It then diffs the stored layer relations against a
 * freshly built list and deletes or saves the difference. The layer reads and that diff share
 * GetCvdAppLayersRelations, so the same filters apply to both, and every method works inside an
 * ISession passed in by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;
using NHibernate.SqlCommand;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.DataStructures;
using ServerEventMinorCode = Ralsalia.Common.Events.ServerEventMinorCode;

namespace Ralsalia.Server.Common.Database {
    public partial class CommonStorageOperations : BaseStorageOperations, ICommonStorageOperations {
        #region Static functions

        /// <summary>
        /// Returns at most one base image with the given biid. With a version, major and minor must
        /// match exactly. Without one, the descending sort on major then minor picks the newest,
        /// e.g. versions 1.9, 2.0 and 2.1 yield 2.1.
        /// </summary>
        private static ICriteria GetBiVersionCriteria(ISession session, IDVersionIdentifier biIdentifier) {
            int id = biIdentifier.ID;
            ImageVersion imageVersion = biIdentifier.Version;
            var criteria = session.CreateCriteria(typeof(BaseImage))
                .Add(Restrictions.Eq("biid", id))
                .SetMaxResults(1);
            if (imageVersion != null) {
                criteria
                    .Add(Restrictions.Eq("majorVersion", imageVersion.Major))
                    .Add(Restrictions.Eq("minorVersion", imageVersion.Minor));
            } else {
                criteria.AddOrder(Order.Desc("majorVersion")).AddOrder(Order.Desc("minorVersion"));
            }
            return criteria;
        }

        /// <summary>
        /// Matches name, major and minor exactly and caps the result at one row; callers may add
        /// further restrictions before running it.
        /// </summary>
        private static ICriteria GetBiNameCriteria(ISession session, string biName, int majorVersion, int minorVersion) {
            var criteria = session.CreateCriteria(typeof(BaseImage))
                .Add(Restrictions.Eq("name", biName))
                .Add(Restrictions.Eq("majorVersion", majorVersion))
                .Add(Restrictions.Eq("minorVersion", minorVersion))
                .SetMaxResults(1);
            return criteria;
        }

        #endregion

        #region Interface (ICommonStorageOperations) Methods

        /// <summary>
        /// A null name gives null without querying. Unless includeObsolete is set, rows flagged
        /// obsolete are filtered out, so an obsolete match yields null rather than the image.
        /// </summary>
        public BaseImage GetBaseImageByNameAndVersions(ISession session, string name, int majorVersion, int minorVersion, bool includeObsolete) {
            if (name == null) return null;
            var criteria = GetBiNameCriteria(session, name, majorVersion, minorVersion);
            if (!includeObsolete) {
                criteria.Add(Restrictions.Eq("obsolete", false));
            }
            return criteria.UniqueResult<BaseImage>();
        }

        /// <summary>
        /// The obsolete filter is added before the query runs, so when the identifier has no
        /// version the newest non-obsolete version is returned rather than null for an obsolete
        /// newest one.
        /// </summary>
        public BaseImage GetBaseImageByBiIdentifier(ISession session, ImageIdentifier biIdentifier, bool includeObsolete) {
            if (biIdentifier == null) return null;
            var criteria = GetBiVersionCriteria(session, biIdentifier);
            if (!includeObsolete) {
                criteria.Add(Restrictions.Eq("obsolete", false));
            }
            return criteria.UniqueResult<BaseImage>();
        }

        /// <summary>
        /// No Save call is made here; the new volume reaches the database only through the
        /// session's change tracking when it flushes, so the CVD has to be attached to this
        /// session.
        /// </summary>
        public void UpdateCvdVolume(ISession session, PvdId cvdId, Volume volume) {
            Pvd cvd = GetCvd(session, cvdId);
            cvd.Volume = volume;
        }
        #endregion

        #region Applications CVD Layers
        /// <summary>
        /// Joins each relation to its layer so it can keep only app-type layers and sort them by
        /// layer name; the returned relations carry the loaded Layer that the callers below project
        /// out.
        /// </summary>
        private static IList<CvdBaseImageRelation> GetCvdAppLayersRelations(ISession s, PvdId cvdId, LayerStatus layerStatus) {
            var criteria = s.CreateCriteria<CvdBaseImageRelation>()
                .Add(Restrictions.Eq("cvd_id", cvdId.Id))
                .Add(Restrictions.Eq("layerStatus", (int)layerStatus))
                .CreateAlias("layer", "layer")
                .Add(Restrictions.Eq("layer.layerType", (int)LayerType.App))
                .AddOrder(Order.Asc("layer.name"));
            return criteria.List<CvdBaseImageRelation>();
        }

        /// <summary>
        /// Keeps only the layer of each relation, preserving the name order.
        /// </summary>
        private static IList<BaseImage> GetCvdAppLayers(ISession s, PvdId cvdId, LayerStatus layerStatus) {
            return GetCvdAppLayersRelations(s, cvdId, layerStatus).Select(tl => tl.Layer).ToList();
        }

        public IList<BaseImage> GetCvdActualAppLayers(ISession s, PvdId cvdId) {
            return GetCvdAppLayers(s, cvdId, LayerStatus.Enforced);
        }

        public IList<BaseImage> GetCvdPendingAppLayers(ISession s, PvdId cvdId) {
            return GetCvdAppLayers(s, cvdId, LayerStatus.Pending);
        }

        /// <summary>
        /// Loads, for many CVDs at once, the app-layer relations in either the enforced or pending
        /// state, unsorted; the caller must separate them by CVD id and status itself.
        /// </summary>
        public IList<CvdBaseImageRelation> GetAppLayersRelationsForCvds(ISession s, IList<long> cvdIds) {
            var criteria = s.CreateCriteria<CvdBaseImageRelation>()
                .Add(Restrictions.InG("cvd_id", cvdIds))
                .Add(Restrictions.Or(Restrictions.Eq("layerStatus", (int)LayerStatus.Enforced), Restrictions.Eq("layerStatus", (int)LayerStatus.Pending)))
                .Add(Restrictions.Eq("layer.layerType", (int)LayerType.App))
                .CreateAlias("layer", "layer");
            return criteria.List<CvdBaseImageRelation>();
        }

        /// <summary>
        /// Gives the same enforced layers as GetCvdActualAppLayers.
        /// </summary>
        public IList<BaseImage> GetRecodingAppLayers(ISession s, PvdId cvdId) {
            return GetCvdAppLayers(s, cvdId, LayerStatus.Enforced);
        }

        private static void DecideLayersToUpdate(IList<CvdBaseImageRelation> currentlyInDb,
            IList<CvdBaseImageRelation> needToBeAddedToDb,
            out IEnumerable<CvdBaseImageRelation> removeFromDb,
            out IEnumerable<CvdBaseImageRelation> addToDb) {
            // Except compares with CvdBaseImageRelation's Equals and GetHashCode, so a newly built
            // relation matches a stored one only if that equality treats them as the same. For
            // example, stored {A, B} and wanted {B, C} give remove {A} and add {C}. ToList fixes
            // both results before any row is deleted or saved.
            removeFromDb = currentlyInDb.Except(needToBeAddedToDb).ToList();
            addToDb = needToBeAddedToDb.Except(currentlyInDb).ToList();
        }

        private static IList<CvdBaseImageRelation> BuildLayerList(Pvd cvd, IList<BaseImage> appLayers, LayerStatus status) {
            IList<CvdBaseImageRelation> layers = new List<CvdBaseImageRelation>();
            // A null layer list yields an empty list, which makes UpdateCvdLayers remove every
            // stored relation of that status for the CVD.
            if (appLayers == null) {
                return layers;
            }
            foreach (BaseImage appLayer in appLayers.Iterate()) {
                layers.Add(new CvdBaseImageRelation {
                    CvdId = cvd.PvdId.Id,
                    LayerId = appLayer.ID,
                    LayerStatus = status,
                    Layer = appLayer
                });
            }
            return layers;
        }

        /// <summary>
        /// A null image stores id 0, the value SetEnforceTimestamp treats as no pending image.
        /// Statuses other than Enforced and Pending leave the CVD unchanged.
        /// </summary>
        private static void CvdSetBaseImage(Pvd cvd, BaseImage bi, LayerStatus layerStatus) {
            switch (layerStatus) {
                case LayerStatus.Enforced:
                    cvd.ActualBaseImage = bi;
                    cvd.ActualBaseImageID = (bi == null ? 0 : bi.ID);
                    logger.TraceFormat("Setting actual base-image '{0}' for CVD '{1}'", bi, cvd);
                    break;
                case LayerStatus.Pending:
                    // Runs before the pending fields are overwritten, because it compares the
                    // target with the previous PendingBaseImageID.
                    SetEnforceTimestamp(cvd, bi);
                    cvd.PendingBaseImage = bi;
                    cvd.PendingBaseImageID = (bi == null ? 0 : bi.ID);
                    logger.TraceFormat("Setting pending base-image '{0}' for CVD '{1}'", bi, cvd);
                    break;
            }
        }

        /// <summary>
        /// Example: actual 5, no pending (0), target 7 sets the timestamp to now. Actual 5, pending
        /// 7, target 7 leaves any existing timestamp untouched. Actual 5, no pending, target 5
        /// clears it, as does a null target.
        /// </summary>
        private static void SetEnforceTimestamp(Pvd cvd, BaseImage targetBi) {
            if (targetBi == null) {
                cvd.EnforceTimestamp = null;
            } else if (cvd.PendingBaseImageID != 0) { // if the cvd is pending update 
                if (targetBi.ID != cvd.PendingBaseImageID) {
                    logger.DebugFormat("Setting enforce timestamp on cvd: [id: {0}, actual BI id: {1}], targeted BI id: {2}", cvd.PvdId, cvd.ActualBaseImageID, targetBi.ID);
                    cvd.EnforceTimestamp = DateTime.UtcNow;
                }
                // else - no need to enforce since this is the cvd's pending BI
            } else if (targetBi.ID != cvd.ActualBaseImageID) {
                logger.DebugFormat("Setting enforce timestamp on cvd: [id: {0}, actual BI id: {1}], targeted BI id: {2}", cvd.PvdId, cvd.ActualBaseImageID, targetBi.ID);
                cvd.EnforceTimestamp = DateTime.UtcNow;
            } else {
                // no need to set enforce since we already have this BI as actual
                cvd.EnforceTimestamp = null;
            }
        }

        /// <summary>
        /// Replaces the CVD's base image and app-layer set for one status, throwing
        /// StorageException when the CVD is missing. Deletes and saves go through the caller's
        /// session and reach the database when it flushes or commits.
        /// </summary>
        private void UpdateCvdLayers(ISession s, PvdId cvdId, BaseImage bi, IList<BaseImage> layers, LayerStatus layerStatus) {
            logger.DebugFormat("UpdateCvdLayers - CvdId: {0}, BaseImage: '{1}', Layers: '{2}', Status: {3}",
                cvdId, bi, layers.EnumerableToString(", "), layerStatus);
            Pvd cvd = GetCvd(s, cvdId, true);
            if (cvd == null) throw new StorageException(ServerEventMajorCode.DATABASE_ERROR, ServerEventMinorCode.NO_CVD, cvdId);

            CvdSetBaseImage(cvd, bi, layerStatus);
            // Read with the same status as the new list, so relations of the other status are
            // never part of the diff and never deleted here.
            IList<CvdBaseImageRelation> currentAppLayers = GetCvdAppLayersRelations(s, cvdId, layerStatus);
            // The trace checks avoid building the joined strings when tracing is off.
            if (logger.isTraceEnabled) {
                logger.TraceFormat("UpdateCvdLayers - CurrentAppLayers: {0}", currentAppLayers.EnumerableToString(", "));
            }
            IList<CvdBaseImageRelation> newLayerList = BuildLayerList(cvd, layers, layerStatus);
            if (logger.isTraceEnabled) {
                logger.TraceFormat("UpdateCvdLayers - NewLayerList: {0}", newLayerList.EnumerableToString(", "));
            }
            IEnumerable<CvdBaseImageRelation> removedLayers, addedLayers;
            DecideLayersToUpdate(currentAppLayers.Where(tl => tl.LayerStatus == layerStatus).ToList(), newLayerList, out removedLayers, out addedLayers);
            if (logger.isTraceEnabled) {
                logger.TraceFormat("UpdateCvdLayers - Added layer: {0}", addedLayers.EnumerableToString(", "));
            }
            if (logger.isTraceEnabled) {
                logger.TraceFormat("UpdateCvdLayers - Removed layers: {0}", removedLayers.EnumerableToString(", "));
            }
            // Removed relations are deleted and new ones saved; relations present in both lists
            // are left as they are.
            foreach (CvdBaseImageRelation layer in removedLayers) {
                s.Delete(layer);
            }
            foreach (CvdBaseImageRelation layer in addedLayers) {
                s.Save(layer);
            }
        }
        #endregion
    }
}
