/*
 * Points the xmlHttpPath setting at a local upgrade XML and checks that IsNewVersionAvailable is
 * true for a higher version, false for an equal version or a missing file, and true when Core is
 * given "/fakenewversion".
 */
namespace Tests
{
    using System.IO;
    using SuperBulkCopy.Classes;
    using SuperBulkCopy.Properties;
    using Xunit;

    public class VersionTests
    {
        [Fact]
        public void ANewVersionIsAvailableOnlyWhenTheUpgradeXmlNamesANewerOne()
        {
            var upgradeXml = TestSupport.NewFile("upgrade.xml", "");
            var current = System.Windows.Forms.Application.ProductVersion;

            File.WriteAllText(upgradeXml, "<Upgrade><Version>999.0.0.0</Version></Upgrade>");
            Settings.Default.xmlHttpPath = upgradeXml;
            Assert.True(new Core(new string[0]).IsNewVersionAvailable());

            // Writing the running version itself tests the boundary: an equal version is not
            // newer, so this must be false.
            File.WriteAllText(upgradeXml, $"<Upgrade><Version>{current}</Version></Upgrade>");
            Assert.False(new Core(new string[0]).IsNewVersionAvailable());

            // A path with no file behind it must report no upgrade.
            Settings.Default.xmlHttpPath = upgradeXml + ".missing";
            Assert.False(new Core(new string[0]).IsNewVersionAvailable());
            Assert.True(new Core(new[] { "/fakenewversion" }).IsNewVersionAvailable());
        }
    }
}
