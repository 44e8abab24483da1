/*
 * Sends handled exceptions and run durations to Application Insights. The client is built on the
 * default configuration, which takes its connection string from the environment; without one,
 * nothing is sent.
 */
using System;
using System.Diagnostics;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace Brironix.ERPAnalyser.Core
{
    public static class TelemetryService
    {
        private static readonly TelemetryClient _client = new TelemetryClient(TelemetryConfiguration.CreateDefault());

        public static void TrackHandledException(Exception exception)
        {
            _client.TrackException(exception);
        }

        public static void TrackRunDuration(ProbeBase probe, Stopwatch timer)
        {
            _client.TrackMetric(probe.ProbeName, timer.ElapsedMilliseconds);
        }

        public static void TrackRunDuration(PostProcessorBase postProcessor, Stopwatch timer)
        {
            _client.TrackMetric(postProcessor.Name, timer.ElapsedMilliseconds);
        }
    }
}
