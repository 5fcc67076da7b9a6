/*
 * Checks that GTGlobalServers loads its server list and check interval from the shared per-user
 * settings.
 */
using Xunit;

namespace FlexNetWatcher.Tests
{
    public class GTGlobalServersTests
    {
        public GTGlobalServersTests()
        {
            // Inactive, so the constructor's check loops skip their work.
            GTConfiguration.SaveConfig("Active", "false");
        }

        [Fact]
        public void LoadsServersAndRefusesThePlaceholderLmutil()
        {
            // The test expects '|' to separate servers and ';' URL from features, with the
            // trailing empty entry adding no server.
            GTConfiguration.SaveConfig("Servers", "a;b|c;d|");
            // Servers is static and shared, so it is emptied for the count to reflect this load
            // only.
            GTGlobalServers.Servers.Clear();

            var global = new GTGlobalServers();
            Assert.Equal(2, GTGlobalServers.Servers.Count);
            Assert.Equal("c", GTGlobalServers.Servers[1].URL);
            Assert.Equal("d", GTGlobalServers.Servers[1].Features);

            global.UpdateServerFeedback();
            // The check is expected to stop at lmutil validation and flag a warning.
            Assert.StartsWith("lmutil.exe validation failed: ", global.LastCheck);
            Assert.True(global.ServerHasWarning);
        }

        [Fact]
        public void CheckIntervalIsSavedAndReadBack()
        {
            var global = new GTGlobalServers();
            global.GtsCheckInterval = 17;
            Assert.Equal(17, global.GtsCheckInterval);

            // A value that isn't a number is expected to read back as 240.
            GTConfiguration.SaveConfig("GtsCheckInterval", "often");
            Assert.Equal(240, global.GtsCheckInterval);
        }
    }
}
