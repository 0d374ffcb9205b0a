/*
 * Checks two helpers. GenerateSyncGuid writes the store as the first three hex digits of the guid,
 * so 255 gives "0ff" and 4095 gives "fff", and it throws ArgumentOutOfRangeException for 4096 and
 * -1. ToResolvedFilePathString joins relative paths onto AppContext.BaseDirectory and returns
 * rooted paths unchanged.
 */
using System;
using System.IO;
using MELDADEX.Central.PhysicalInventory.Extension.Helpers;
using Xunit;

namespace Tests
{
    public class HelperTests
    {
        [Fact]
        public void GenerateSyncGuid_PutsTheStoreInTheFirstThreeHexDigitsAndRefusesOthers()
        {
            Assert.StartsWith("0ff", SyncGuidHelpers.GenerateSyncGuid(255).ToString());
            Assert.StartsWith("fff", SyncGuidHelpers.GenerateSyncGuid(4095).ToString());
            Assert.Throws<ArgumentOutOfRangeException>(() => SyncGuidHelpers.GenerateSyncGuid(4096));
            Assert.Throws<ArgumentOutOfRangeException>(() => SyncGuidHelpers.GenerateSyncGuid(-1));
        }

        [Fact]
        public void ToResolvedFilePathString_PutsRelativePathsUnderTheHostsFolder()
        {
            string rooted = Path.Combine(Path.GetTempPath(), "rule.xml");

            // The rule file constant must be relative here, or the expected value would not be its
            // combination with the base directory.
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, RuleFiles.ITEM_QUANTITY_V2), RuleFiles.ITEM_QUANTITY_V2.ToResolvedFilePathString());
            Assert.Equal(rooted, rooted.ToResolvedFilePathString());
        }
    }
}
