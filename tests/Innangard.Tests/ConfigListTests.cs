/*
 * Checks that ConfigList splits a config string on commas and semicolons, trims the names and
 * ignores case.
 */
using BepInEx.Configuration;
using Xunit;

namespace Innangard.Tests
{
    public class ConfigListTests
    {
        [Fact]
        public void NamesAreSplitTrimmedAndCaseInsensitive()
        {
            var entry = new ConfigEntry<string>(" a, ;B ,b");
            var list = new ConfigList(() => entry);
            Assert.True(list.Contains("A"));
            Assert.True(list.Contains("b"));
            Assert.False(list.Contains(""));
            // The list reads the entry through its getter each time, so emptying the value shows
            // up at once.
            entry.Value = "";
            Assert.False(list.Any);
        }
    }
}
