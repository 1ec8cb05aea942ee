/*
 * Checks that tracing, filters, actions and the translator read their registry values and write
 * defaults back, with HKLM kept by Mono in the temporary folder that Helpers sets up, and that
 * HiResDateTime tracks the system clock.
 */
using System;
using System.IO;
using System.Threading;
using Gurock.SmartInspect;
using Microsoft.Win32;
using Trace;
using Xunit;

namespace PacketTranslator.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void TracingWritesItsDefaultsBackAndLogsToTheFileAtTheMappedLevel()
        {
            string traces = Path.Combine(Helpers.Folder, "traces");
            // The Translator value 5 sets the session level, which the test then expects to be
            // Verbose.
            Helpers.Set(Helpers.Key("Tracing"), "LogPath", traces, "Translator", "5");

            Tracing.Init();
            // Debug is below Verbose, so this entry must not reach the file.
            Tracing.Default.LogDebug("hidden");
            Tracing.Default.LogString(Level.Verbose, "shown", "value");

            RegistryKey key = Helpers.Key("Tracing");
            Assert.Equal(5, key.GetValue("Translator"));
            Assert.Equal(1, key.GetValue("LogFile"));
            Assert.Equal(0, key.GetValue("LogPipe"));
            Assert.Equal(Level.Verbose, Tracing.Default.Level);
            string log = File.ReadAllText(Path.Combine(traces, "PacketTranslator.sil"));
            Assert.Contains("Enter process", log);
            Assert.Contains("shown: value", log);
            Assert.DoesNotContain("hidden", log);
        }

        [Fact]
        public void FilterParsesItsValuesAndWritesDefaultsBack()
        {
            RegistryKey key = Helpers.Key(@"FilterTest\Filters\f");
            // The protocol is given in lower case to show it parses regardless of case and is
            // written back as "Udp".
            Helpers.Set(key, "ProtocolType", "udp", "SourcePortRangeEnd", 10);

            var filter = new Filters(Helpers.Key(@"FilterTest\Filters"), false)[0];

            // Loading closes the key, and Mono then drops every handle to it: read through a new one.
            key = Helpers.Key(@"FilterTest\Filters\f");

            Assert.Equal(ProtocolType.Udp, filter.ProtocolType);
            Assert.Equal(10, filter.SourcePortRangeEnd);
            Assert.Equal("Udp", key.GetValue("ProtocolType"));
            Assert.Equal(0, key.GetValue("DestinationPortRangeStart"));
            Assert.Equal("", key.GetValue("SourceAddress"));
        }

        [Fact]
        public void ActionParsesItsValuesAndWritesDefaultsBack()
        {
            RegistryKey key = Helpers.Key(@"ActionTest\Actions\a");
            // Drop of 2 reads as false below, while FixDTMFDuration of 1 reads as true.
            Helpers.Set(key, "Add", new[] { "A: 1", "B: 2" }, "Drop", 2, "FixDTMFDuration", 1);

            var action = new Actions(Helpers.Key(@"ActionTest\Actions"), false)[0];

            // Loading closes the key, and Mono then drops every handle to it: read through a new one.
            key = Helpers.Key(@"ActionTest\Actions\a");

            // The lines of a multi-string value come back joined with Environment.NewLine.
            Assert.Equal("A: 1" + Environment.NewLine + "B: 2", action.Add);
            Assert.False(action.Drop);
            Assert.True(action.FixDTMFDuration);
            Assert.True(action.Enabled);
            Assert.Equal(100, key.GetValue("FixDTMFDurationValue"));
            Assert.Single((string[])key.GetValue("SelectorExpression"));
        }

        [Fact]
        public void TranslatorLoadsTheInterfaceFiltersAndActions()
        {
            RegistryKey home = Helpers.Home("LoadTest", "Tcp", "Drop", 1);

            // Passing false for start builds the translator without opening the driver.
            var translator = new Translator(home, "eth9", false, false);

            Assert.Equal("eth9", translator.Interface);
            Assert.Equal("eth9", home.GetValue("Interface"));
            Assert.Equal(ProtocolType.Tcp, Assert.Single(translator.Filters).ProtocolType);
            Assert.True(Assert.Single(translator.Actions).Drop);
            // A second instance with another default keeps the Interface value already stored.
            Assert.Equal("eth9", new Translator(home, "other", false, false).Interface);
        }

        [Fact]
        public void HiResDateTimeFollowsTheSystemClock()
        {
            var clock = new HiResDateTime();
            Thread.Sleep(20);

            // Allows 50 ms either way between the two clocks.
            Assert.InRange((clock.Now - DateTime.Now).TotalMilliseconds, -50, 50);
        }
    }
}
