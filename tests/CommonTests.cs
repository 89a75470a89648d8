/*
 * Checks that Config keeps each named setting across a refresh, and that Diagnostics.Trace writes
 * an entry to Mono's local event log folder.
 */
using System;
using System.IO;
using System.Linq;
using LorlaRel.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaRel.Tests
{
    public class CommonTests
    {
        [Fact]
        public void SetValueIsReadBackAndKeptByRefresh()
        {
            string[] names = { Config.PARAM_SQL_SERVER_CONNECTIONSTRING, Config.PARAM_SHOW_FOLDER_CONTENTS, Config.PARAM_SHOW_LEGEND,
                Config.URL_HISTORY, Config.LAST_URL, Config.LAST_USERNAME };
            // A fresh GUID per run keeps values left by earlier runs from passing the asserts.
            string run = Guid.NewGuid().ToString();
            for (int i = 0; i < names.Length; i++)
            {
                Config.SetConfigValue(names[i], i + run);
                Assert.Equal(i + run, Config.GetConfigValue(names[i]));
                Config.RefreshConfig();
                Assert.Equal(i + run, Config.GetConfigValue(names[i]));
            }
            // Reading all names at the end shows that no later write overwrote an earlier setting.
            Assert.Equal(names.Select((name, i) => i + run), names.Select(Config.GetConfigValue));
        }

        [Fact]
        public void TraceWritesAnEventLogEntry()
        {
            string type = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") ?? "";
            Assert.StartsWith("local:", type);
            string text = Guid.NewGuid().ToString();
            Diagnostics.Trace("TraceTest", text);
            // MONO_EVENTLOG_TYPE must be "local:" followed by a folder; Substring(6) drops that
            // prefix, and the entry is looked for in every file beneath the folder.
            Assert.Contains(Directory.GetFiles(type.Substring(6), "*", SearchOption.AllDirectories), file => File.ReadAllText(file).Contains("TraceTest: " + text));
        }
    }
}
