/*
 * Pins the down-state rules of GTSatellite against timestamps relative to now.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace FlexNetWatcher.Tests
{
    public class GTSatelliteTests
    {
        /// <summary>
        /// UTC in the sortable "s" pattern, with no zone suffix.
        /// </summary>
        static string MinutesAgo(int minutes) => DateTime.UtcNow.AddMinutes(-minutes).ToString("s");

        [Fact]
        public void DownState()
        {
            Assert.True(new GTSatellite { Status = "Stopped" }.IsDownState);
            Assert.False(new GTSatellite { Status = "Running" }.IsDownState);
        }

        [Fact]
        public void DownTime()
        {
            // The expected rule: a shutdown with no start, or one later than the start, is down; a
            // later start or no shutdown is not.
            Assert.True(new GTSatellite { LastShutdown = MinutesAgo(5) }.IsDownTime);
            Assert.True(new GTSatellite { LastStarted = MinutesAgo(10), LastShutdown = MinutesAgo(5) }.IsDownTime);
            Assert.False(new GTSatellite { LastStarted = MinutesAgo(5), LastShutdown = MinutesAgo(10) }.IsDownTime);
            Assert.False(new GTSatellite { LastStarted = MinutesAgo(5) }.IsDownTime);
        }

        [Fact]
        public void DownSyncIntervalReadsThePassiveKey()
        {
            var passive = new GTSatellite
            {
                ServiceType = "Passive",
                LastStarted = MinutesAgo(120),
                LastSyncTime = MinutesAgo(66),
                Configuration = new Dictionary<string, string> { { "share.sync.interval", "60" }, { "service.sync.interval", "90" } }
            };
            // Passive reads share.sync.interval: 66 minutes since sync against 60 is down, 64 is
            // not; the 90 minute service key would not flag 66.
            Assert.True(passive.IsDownSyncInterval);

            passive.LastSyncTime = MinutesAgo(64);
            Assert.False(passive.IsDownSyncInterval);

            var active = new GTSatellite
            {
                ServiceType = "Active",
                LastStarted = MinutesAgo(66),
                Configuration = new Dictionary<string, string> { { "share.sync.interval", "60" } }
            };
            // An active satellite with only share.sync.interval set and no sync time is expected
            // not to be flagged.
            Assert.False(active.IsDownSyncInterval);
        }
    }
}
