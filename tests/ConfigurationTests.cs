/*
 * Tests how Configuration reads its text: comma-separated pairs of a name and a number become
 * entries looked up by name, null or empty text gives none, and an odd count of values throws.
 */
using System;
using MobileCrm.Server.Plugins.Tracking;
using Xunit;

namespace MobileCrm.Server.Plugins.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void PairsOfNameAndNumberBecomeEntries()
        {
            var configuration = new Configuration("account,1,contact,2");

            Assert.Equal(2, configuration.Count);
            Assert.Equal(1, configuration["account"]);
            Assert.Equal(2, configuration["contact"]);
        }

        [Fact]
        public void EmptyTextGivesNoEntries()
        {
            Assert.Empty(new Configuration(""));
            Assert.Empty(new Configuration(null));
        }

        [Fact]
        public void AnOddCountOfValuesThrows()
        {
            // The trailing name with no number after it surfaces as IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => new Configuration("account,1,contact"));
        }
    }
}
