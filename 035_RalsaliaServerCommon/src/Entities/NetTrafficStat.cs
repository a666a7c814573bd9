/*
 * Converts network traffic statistics between the NetTrafficStatInfo form and this entity. Id,
 * byte count and timestamp are copied unchanged, and the counter type is mapped between an int and
 * the CounterNames enum. Each direction returns null for null input, so callers can chain
 * conversions without a separate check.
 */
using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Stat;

namespace Ralsalia.Server.Common.Entities {
    /// <summary>Represents the stats for the server network traffic.</summary>
    public class NetTrafficStat {
        private int id;
        private long byteCount;
        private DateTime statTime;
        private CounterNames type;

        /// <summary>
        /// The int-to-CounterNames cast is unchecked, so an int with no named member is kept as
        /// that raw value.
        /// </summary>
        public static NetTrafficStat ToNetTrafficStat(NetTrafficStatInfo netTrafficStatInfo) {
            if (netTrafficStatInfo == null) {
                return null;
            }
            var netTrafficStat = new NetTrafficStat
                {
                    Id = netTrafficStatInfo.Id,
                    ByteCount = netTrafficStatInfo.ByteCount,
                    StatTime = netTrafficStatInfo.StatTime,
                    Type = (CounterNames)netTrafficStatInfo.Type
                };
            return netTrafficStat;
        }

        public static NetTrafficStatInfo ToNetTrafficStatInfo(NetTrafficStat netTrafficStat) {
            if (netTrafficStat == null) {
                return null;
            }
            // The enum goes back to its underlying int, so an Info converted to an entity and back
            // keeps the same Type number.
            var netTrafficStatInfo = new NetTrafficStatInfo
                {
                    Id = netTrafficStat.Id,
                    ByteCount = netTrafficStat.ByteCount,
                    StatTime = netTrafficStat.StatTime,
                    Type = (int)netTrafficStat.Type
                };
            return netTrafficStatInfo;
        }

        public int Id {
            get {
                return id;
            }
            set {
                id = value;
            }
        }

        public virtual long ByteCount {
            get {
                return this.byteCount;
            }
            set {
                this.byteCount = value;
            }
        }

        public virtual DateTime StatTime {
            get {
                return this.statTime;
            }
            set {
                this.statTime = value;
            }
        }

        public virtual CounterNames Type {
            get {
                return this.type;
            }
            set {
                this.type = value;
            }
        }

        /// <summary> Returns a string that represents the current object. </summary>
        public override string ToString() {
            // Type is left out of the string, so two stats of different counter types with equal
            // id, count and time print the same.
            return String.Format("[id={0},byteCount={1},timestamp={2}]", Id, ByteCount, StatTime);
        }
    }
}
