/*
 * Exercises the engine end to end by reading back the binary .arc files it writes. The static
 * constructor redirects the data folder and records one start-up, so every test sees one shared
 * session and one growing archive. The timer test depends on the wall clock measured from that
 * start. The WriteEvent tests build their own TelemetryClient over an in-memory channel and check
 * the telemetry items sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using AnalyticsEngineNET;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Xunit;

namespace Tests
{
    // One class, since the engine is one singleton: its archive folder is pointed at a new
    // temporary folder (Mono's local application data) before its first call.
    public class AnalyticsEngineTests
    {
        /// <summary>
        /// A freshly generated folder name keeps archives from earlier runs out of ReadArchive.
        /// </summary>
        private static readonly string DataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Taken at class initialisation, just before start-up, so the timer test can wait a fixed
        /// time after it.
        /// </summary>
        private static readonly DateTime StartedAt = DateTime.UtcNow;

        static AnalyticsEngineTests()
        {
            // If this ran after the engine's first call, its archives would sit outside DataHome
            // and every lookup would find nothing.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            // Running once per process means the archive holds exactly one Start event, which the
            // timer test checks.
            AnalyticsEngine.Instance.ApplicationStartupEvent("TestApp", "1.2.3");
        }

        private static List<EventArchive> ReadFile(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            {
                // Each file holds one serialized List<EventArchive>; this read uses no binder.
                return (List<EventArchive>)new BinaryFormatter().Deserialize(stream);
            }
        }

        private static string[] ArchiveFiles()
        {
            // Subfolders are searched too, so files are found at any depth the engine writes them
            // under DataHome.
            return Directory.GetFiles(DataHome, "*.arc", SearchOption.AllDirectories);
        }

        // Every archive file, since the timer opens a new one 15 seconds after start-up.
        private static List<EventArchive> ReadArchive()
        {
            return ArchiveFiles().SelectMany(ReadFile).ToList();
        }

        private static EventArchive Find(string type, string name)
        {
            // Single throws on zero or several matches, so each event name a test stores must be
            // unique across the whole archive.
            return ReadArchive().Single(e => e.EventType == type && e.EventName == name);
        }

        [Fact]
        public void StartupArchivesSystemInfoAndApplicationStart()
        {
            EventArchive system = Find("Environment", "SystemInfo");
            Assert.Equal(Environment.OSVersion.ToString(), system.Properties["OS.Type"]);
            Assert.Contains("OS.Architecture", system.Properties.Keys);
            Assert.Equal(Environment.ProcessorCount, system.Analytics["CPU.Logical"]);
            Assert.True(system.Analytics["RAM.Size"] > 0);

            EventArchive start = Find("Application", "Start");
            Assert.Equal("TestApp", start.Properties["Software"]);
            Assert.Equal("1.2.3", start.Properties["Version"]);
            Assert.Equal("TestApp", start.Properties["__AppName"]);
            Assert.Equal("1.2.3", start.Properties["__AppVersion"]);
            Assert.Equal("False", start.Properties["__IsOnline"]);

            // Events from every test share the one session started in the static constructor.
            Assert.All(ReadArchive(), e => Assert.Equal(AnalyticsEngine.Instance.GetSessionId(), e.SessionId));
        }

        [Fact]
        public void CustomEventsArchiveTheirFields()
        {
            // Arguments after the name are read as alternating keys and values.
            AnalyticsEngine.Instance.StoreCustomEvent("Pairs", "k", "v", "k2", "v2");
            AnalyticsEngine.Instance.StoreCustomEvent("Json", "{\"a\":\"1\",\"b\":\"2\"}");
            // Pipe-separated items with '=' become named properties; an item without one is keyed
            // by its position, so "3", the third item (index 2), becomes Field2.
            AnalyticsEngine.Instance.StoreCustomEvent("Text", "a=1|b=2|3");

            IDictionary<string, string> pairs = Find("Custom", "Pairs").Properties;
            Assert.Equal("v", pairs["k"]);
            Assert.Equal("v2", pairs["k2"]);
            Assert.Equal("TestApp", pairs["__AppName"]);

            IDictionary<string, string> json = Find("Custom", "Json").Properties;
            Assert.Equal("1", json["a"]);
            Assert.Equal("2", json["b"]);

            IDictionary<string, string> text = Find("Custom", "Text").Properties;
            Assert.Equal("1", text["a"]);
            Assert.Equal("2", text["b"]);
            Assert.Equal("3", text["Field2"]);
        }

        [Fact]
        public void ArchiveOpenedByTheTimerHoldsOnlyLaterEvents()
        {
            // Busy-waits until 20 seconds after start-up, past the 15-second timer, so the timer
            // has already opened its new archive.
            SpinWait.SpinUntil(() => DateTime.UtcNow > StartedAt.AddSeconds(20));
            AnalyticsEngine.Instance.StoreCustomEvent("AfterTimer", "k", "v");

            // The last-written file is the one the timer opened, and it should contain only this
            // event.
            string newest = ArchiveFiles().OrderBy(File.GetLastWriteTimeUtc).Last();
            Assert.Equal("AfterTimer", Assert.Single(ReadFile(newest)).EventName);
            // The new file starts empty; the Start event stays once, in the older file.
            Assert.Single(ReadArchive(), e => e.EventName == "Start");
        }

        /// <summary>
        /// Keeps sent telemetry in a list, so nothing leaves the process.
        /// </summary>
        private class CaptureChannel : ITelemetryChannel
        {
            public List<ITelemetry> Sent = new List<ITelemetry>();
            public bool? DeveloperMode { get; set; }
            public string EndpointAddress { get; set; }
            public void Send(ITelemetry item) { Sent.Add(item); }
            public void Flush() { }
            public void Dispose() { }
        }

        private static EventArchive Archived()
        {
            return new EventArchive("Custom", "Saved", "TestApp", "1.2.3", "session-1",
                new Dictionary<string, string> { { "k", "v" } }, new Dictionary<string, double> { { "m", 2.5 } });
        }

        [Fact]
        public void WriteEventReplaysTheArchivedEvent()
        {
            CaptureChannel channel = new CaptureChannel();
            // A configuration of its own keeps the engine's client and any network out of this
            // test.
            TelemetryClient client = new TelemetryClient(new TelemetryConfiguration { TelemetryChannel = channel });

            // Only the "Type:Name" key of this event switches it off, so an entry for another name
            // leaves it sent.
            Archived().WriteEvent(client, new Dictionary<string, bool> { { "Custom:Other", false } });

            // The sent name joins type and name with a colon, and context fields come from the
            // archive.
            EventTelemetry sent = Assert.IsType<EventTelemetry>(Assert.Single(channel.Sent));
            Assert.Equal("Custom:Saved", sent.Name);
            Assert.Equal("v", sent.Properties["k"]);
            Assert.Equal(2.5, sent.Metrics["m"]);
            Assert.Equal("session-1", sent.Context.Session.Id);
            Assert.Equal("1.2.3", sent.Context.Component.Version);
            Assert.Equal("TestApp", sent.Context.Cloud.RoleName);
        }

        [Fact]
        public void WriteEventSendsNothingWhenSwitchedOffOrWithoutClient()
        {
            CaptureChannel channel = new CaptureChannel();
            TelemetryClient client = new TelemetryClient(new TelemetryConfiguration { TelemetryChannel = channel });

            // A false entry under this event's own key suppresses it.
            Archived().WriteEvent(client, new Dictionary<string, bool> { { "Custom:Saved", false } });
            // A null client sends nothing and does not throw.
            Archived().WriteEvent(null, new Dictionary<string, bool>());

            Assert.Empty(channel.Sent);
        }
    }
}
