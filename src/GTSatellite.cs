/*
 * Holds one satellite's reported state as strings plus a configuration map, and derives three down
 * flags from them that the getters recompute on every read.
 */
using System;
using System.Collections.Generic;

namespace FlexNetWatcher
{
    public class GTSatellite
    {
        public Dictionary<string, string> Configuration { get; set; }
        public bool IsDownState { get { return Status == "Stopped"; } }
        /// <summary>
        /// Measures from LastSyncTime, else from LastStarted, and allows five minutes of grace;
        /// with no start time or an interval of 0 it gives false. Example: interval 60 and a last
        /// sync 66 minutes ago gives 66 &gt; 65, so true.
        /// </summary>
        public bool IsDownSyncInterval
        {
            get
            {
                if (string.IsNullOrWhiteSpace(LastStarted))
                    return false;

                var last_sync = string.IsNullOrWhiteSpace(LastSyncTime) ? DateTime.Parse(LastStarted) : DateTime.Parse(LastSyncTime);

                if (SyncInterval == 0)
                    return false;

                return DateTime.UtcNow.Subtract(last_sync).TotalMinutes > (SyncInterval + 5);
            }
        }
        /// <summary>
        /// True for a shutdown with no recorded start, or for a start earlier than the shutdown;
        /// equal times count as up, and unparseable text makes DateTime.Parse throw.
        /// </summary>
        public bool IsDownTime
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(LastShutdown) && string.IsNullOrWhiteSpace(LastStarted))
                    return true;

                else if (!string.IsNullOrWhiteSpace(LastShutdown) && !string.IsNullOrWhiteSpace(LastStarted))
                {
                    var _last_started = DateTime.Parse(LastStarted);
                    var _last_shutdown = DateTime.Parse(LastShutdown);

                    return (DateTime.Compare(_last_started, _last_shutdown) < 0);
                }
                return false;
            }
        }
        public string LastShutdown { get; set; }
        public string LastStarted { get; set; }
        public string LastSyncTime { get; set; }
        public string Name { get; set; }
        public string ServiceType { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Passive services read share.sync.interval and others read service.sync.interval; a
        /// missing or non-integer value yields 0, and a null Configuration throws.
        /// </summary>
        public int SyncInterval
        {
            get
            {
                var sync_key = ServiceType?.StartsWith("Passive") == true ? "share.sync.interval" : "service.sync.interval";

                if (!Configuration.TryGetValue(sync_key, out var interval))
                    return 0;

                if (!int.TryParse(interval, out var _interval))
                    return 0;

                return _interval;
            }
        }
        public string Version { get; set; }
    }
}
