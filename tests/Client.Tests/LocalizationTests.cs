/*
 * Checks localization lookups: a known key returns its table text without a warning, a missing key
 * returns itself and logs a warning naming it, and GetFormat fills numbers into a format entry.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    public class LocalizationTests
    {
        public LocalizationTests()
        {
            // Turns off log printing during these tests.
            Application.printLog = false;
        }

        [Theory]
        [InlineData("chestOpenFree", "Open for free", false)]
        [InlineData("no_such_key", "no_such_key", true)] // missing: the key itself, with a warning
        public void GetLocalizedValueReturnsTheTablesText(string key, string text, bool warns)
        {
            var warnings = new List<string>();
            Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Warning) warnings.Add(message); };
            // Warnings are collected only while the lookup runs, and the handler is removed in
            // finally so it cannot outlive a failing assertion.
            Application.logMessageReceived += onLog;
            try
            {
                Assert.Equal(text, LocalizationManager.GetLocalizedValue(key));
            }
            finally
            {
                Application.logMessageReceived -= onLog;
            }
            Assert.Equal(warns, warnings.Exists(w => w.Contains(key)));
        }

        [Fact]
        public void GetFormatFillsInTheArguments()
        {
            Assert.Equal("2h 5m", LocalizationManager.GetFormat("chestOpenTimer", 2, 5));
        }
    }
}
