/*
 * Holds one analytics event with its application, session, string properties and numeric metrics,
 * and stamps it with the UTC time of creation. WriteEvent joins type and name as "type:name" and
 * skips the event when the tracking map switches that name off or no client is given. It then
 * writes session, role and version onto the client's context and copies properties and metrics
 * into a new EventTelemetry before tracking it.
 */
using System;
using System.Collections.Generic;
using Microsoft.ApplicationInsights;

namespace AnalyticsEngineNET
{
    [Serializable]
    public class EventArchive
    {
        public string EventType { get; private set; }
        public string EventName { get; private set; }
        public string ApplicationName { get; private set; } = "";
        public string ApplicationVersion { get; private set; } = "";
        public string SessionId { get; private set; } = "";
        public Dictionary<string, string> Properties { get; private set; }
        public Dictionary<string, double> Analytics { get; private set; }
        public DateTime Timestamp { get; private set; }

        public EventArchive(string eventType, string eventName, string applicationName, string applicationVersion, string sessionId, Dictionary<string, string> properties = null, Dictionary<string, double> analytics = null)
        {
            EventType = eventType;
            EventName = eventName;
            Properties = properties;
            Analytics = analytics;
            ApplicationName = applicationName;
            ApplicationVersion = applicationVersion;
            SessionId = sessionId;
            // The time is taken when the archive is built, not when it is written, and WriteEvent
            // never copies it into the telemetry.
            Timestamp = DateTime.UtcNow;
        }

        public void WriteEvent(TelemetryClient telemetry, Dictionary<string, bool> analyticsTracking)
        {
            var name = EventType + ":" + EventName;
            // Names missing from the map are still sent; only an explicit false entry suppresses
            // the event.
            if (analyticsTracking.ContainsKey(name) && analyticsTracking[name] == false)
                return;

            if (telemetry == null)
                return;
            
            // These context settings stay on the passed client, so a later event with an empty
            // session or version keeps the earlier value.
            if (SessionId != "")
                telemetry.Context.Session.Id = SessionId;
            telemetry.Context.Cloud.RoleName = ApplicationName;
            if (ApplicationVersion != "")
                telemetry.Context.Component.Version = ApplicationVersion;

            var evt = new Microsoft.ApplicationInsights.DataContracts.EventTelemetry { Name = name };
            if (this.Properties != null)
            {
                foreach (string key in this.Properties.Keys)
                {
                    evt.Properties.Add(key, this.Properties[key]);
                }
            }
            if (this.Analytics != null)
            {
                foreach (var key in this.Analytics.Keys)
                {
                    evt.Metrics.Add(key, this.Analytics[key]);
                }
            }
            telemetry.TrackEvent(evt);
        }
    }
}
