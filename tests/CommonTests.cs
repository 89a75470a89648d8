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
            foreach (string name in new[] { Config.PARAM_SQL_SERVER_CONNECTIONSTRING, Config.PARAM_SHOW_FOLDER_CONTENTS, Config.PARAM_SHOW_LEGEND,
                Config.URL_HISTORY, Config.LAST_URL, Config.LAST_USERNAME })
            {
                string value = Guid.NewGuid().ToString();
                Config.SetConfigValue(name, value);
                Assert.Equal(value, Config.GetConfigValue(name));
                Config.RefreshConfig();
                Assert.Equal(value, Config.GetConfigValue(name));
            }
        }

        [Fact]
        public void TraceWritesAnEventLogEntry()
        {
            string type = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") ?? "";
            Assert.StartsWith("local:", type);
            string text = Guid.NewGuid().ToString();
            Diagnostics.Trace("TraceTest", text);
            Assert.Contains(Directory.GetFiles(type.Substring(6), "*", SearchOption.AllDirectories), file => File.ReadAllText(file).Contains("TraceTest: " + text));
        }
    }
}
