/*
 * Holds one satellite's status, deserialized from JSON, and derives three down-flags from its
 * string timestamps and configuration. IsDownSyncInterval depends on SyncInterval, which reads an
 * interval in minutes from Configuration under a key chosen by ServiceType.
 */
using System;
using System.Collections.Generic;

public class GTSatellite
{
    public Dictionary<string, string> Configuration { get; set; }
    /// <summary>
    /// Matches only the exact, case-sensitive status "Stopped".
    /// </summary>
    public bool IsDownState => Status == "Stopped";
    public bool IsDownSyncInterval
    {
        get
        {
            if (string.IsNullOrWhiteSpace(LastStarted))
            {
                return false;
            }
            // When no sync has been recorded, the last start time is used as the reference.
            var time = string.IsNullOrWhiteSpace(LastSyncTime)
                ? DateTime.Parse(LastStarted)
                : DateTime.Parse(LastSyncTime);
            // A zero interval disables this check. Example: SyncInterval 10 with the last sync 16
            // minutes ago gives 16 > 15, so the satellite is down. The parsed time is compared
            // with UtcNow.
            return SyncInterval != 0 && DateTime.UtcNow.Subtract(time).TotalMinutes > (SyncInterval + 5);
        }
    }
    public bool IsDownTime
    {
        get
        {
            // A shutdown with no recorded start counts as down.
            if (!string.IsNullOrWhiteSpace(LastShutdown) && string.IsNullOrWhiteSpace(LastStarted))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(LastShutdown) && !string.IsNullOrWhiteSpace(LastStarted))
            {
                var started = DateTime.Parse(LastStarted);
                var shutdown = DateTime.Parse(LastShutdown);
                // The satellite is down when the last start is earlier than the last shutdown.
                return DateTime.Compare(started, shutdown) < 0;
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
    public int SyncInterval
    {
        get
        {
            // A ServiceType starting with "Passive" reads "share.sync.interval", and any other
            // type, including null, reads "service.sync.interval". A missing or non-integer value
            // gives 0.
            if (!Configuration.TryGetValue(ServiceType?.StartsWith("Passive") ?? false ? "share.sync.interval" : "service.sync.interval", out var value))
            {
                return 0;
            }
            return !int.TryParse(value, out var time) ? 0 : time;
        }
    }
    public string Version { get; set; }
}
