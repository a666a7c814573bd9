using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// Persisted alarm of a CVD. It is open while CloseTime is null. Members are virtual so
    /// NHibernate can proxy the class; the queries name the fields ("id", "pvdId", "openTime",
    /// "closeTime").
    /// </summary>
    public class Alarm
    {
        private long id;
        private long pvdId;
        private DateTime openTime;
        private DateTime? closeTime;
        private int alarmType;
        private bool obsolete;
        private string details;
        private LongDescriptionCode description;
        private LongDescriptionCode closeReason;

        public virtual AlarmId AlarmId
        {
            get { return new AlarmId(id); }
            set { id = value.Id; }
        }

        public virtual PvdId PvdId
        {
            get { return new PvdId(pvdId); }
            set { pvdId = value.Id; }
        }

        public virtual DateTime OpenTime
        {
            get { return openTime; }
            set { openTime = value; }
        }

        public virtual DateTime? CloseTime
        {
            get { return closeTime; }
            set { closeTime = value; }
        }

        public virtual int AlarmType
        {
            get { return alarmType; }
            set { alarmType = value; }
        }

        public virtual bool Obsolete
        {
            get { return obsolete; }
            set { obsolete = value; }
        }

        public virtual string Details
        {
            get { return details; }
            set { details = value; }
        }

        public virtual LongDescriptionCode Description
        {
            get { return description; }
            set { description = value; }
        }

        public virtual LongDescriptionCode CloseReason
        {
            get { return closeReason; }
            set { closeReason = value; }
        }

        public override string ToString()
        {
            return string.Format("[alarm-id={0},cvd-id={1},type={2},open={3},close={4}]", id, pvdId, alarmType,
                                 openTime, closeTime);
        }
    }
}
