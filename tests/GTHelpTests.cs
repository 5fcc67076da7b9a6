/*
 * Checks that StartHelp writes the embedded reference card PDF into the temp folder over an
 * existing file.
 */
using System.IO;
using Xunit;

namespace FlexNetWatcher.Tests
{
    public class GTHelpTests
    {
        [Fact]
        public void WritesTheReferenceCardIntoTheTempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "GENIUS_TOOLS_FlexNet_Watcher_Reference_Card.pdf");
            // Stale content first, so the test only passes if the file is replaced.
            File.WriteAllText(path, "old");

            GTHelp.StartHelp();

            Assert.Equal(Properties.Resources.GENIUS_TOOLS_FlexnetWatcher_EN, File.ReadAllBytes(path));
        }
    }
}
