/*
 * Finds probe plug-ins with MEF in a Probes folder beside the running assembly and runs them
 * against a shared ReportAnalysis. A parallel pass runs every probe once. Probes that fail with
 * the resource-exhaustion message are set aside and rerun one at a time afterwards, once each.
 * ProbeCompleted fires exactly once per probe, after its final attempt, and every attempt is
 * timed, logged and sent to telemetry. LoadProbes must run before RunAllProbes or GetExceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Brironix.ERPAnalyser.Schema;

namespace Brironix.ERPAnalyser.Core
{
    public class ProbeLoader
    {
        [ImportMany(typeof(ProbeBase))]
        private IEnumerable<ProbeBase> _probes;

        private ILogger _logger;

        public event System.Action ProbeCompleted = delegate { };

        public ProbeLoader(ILogger logger)
        {
            _probes = null;
            if (logger == null)
            {
                // Rejected up front because every run writes through this logger.
                throw new System.NullReferenceException("A logger must be defined.");
            }

            _logger = logger;
        }

        public void LoadProbes()
        {
            var catalog = new AggregateCatalog();
            var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            assemblyPath = Path.Combine(assemblyPath, "Probes");
            catalog.Catalogs.Add(new DirectoryCatalog(assemblyPath));

            var container = new CompositionContainer(catalog);
            // Fills the ImportMany field with instances of each ProbeBase subclass found in the
            // folder's assemblies.
            container.ComposeParts(this);
        }

        public int AvailableProbes => _probes?.Count() ?? 0;

        public IEnumerable<ProbeBase> LoadedProbes
        {
            get { return _probes; }
        }

        public void RunAllProbes(ReportAnalysis reportAnalysis)
        {
            // Pre-E10 installations get this generator run before any probe, even when no probes
            // were loaded.
            if (Settings.Current.CurrentEnvironment.IsPreE10)
            {
                Utils.RunOpenEdge("PreprocessorDefinitionGenerator");
            }

            if (_probes == null)
            {
                return;
            }

            // Probes whose ProbeCompleted is deferred until their retry finishes.
            var probesToRetry = new List<ProbeBase>();
            Parallel.ForEach(_probes, probe =>
            {
                _logger.Log($"\tThread {Task.CurrentId} - Starting {probe.ProbeName}");
                var timer = Stopwatch.StartNew();
                probe.Run(reportAnalysis, _logger);
                timer.Stop();
                var time = timer.Elapsed.ToString("mm\\:ss");
                if (probe.CaughtException == null)
                {
                    _logger.Log($"\tThread {Task.CurrentId} - Finished {probe.ProbeName} Time : {time}");
                    ProbeCompleted();
                }
                else
                {
                    _logger.Log(
                        $"*****Thread {Task.CurrentId} - Faulted {probe.ProbeName} Time : {time} Error: {probe.CaughtException.Message}\n\n");

                    // A resource-limit failure defers completion: the probe is queued for the
                    // serial pass, and ProbeCompleted is not raised yet.
                    if (ShouldRetrySynchronouslyAfter(probe.CaughtException))
                    {
                        lock (probesToRetry)
                        {
                            probesToRetry.Add(probe);
                        }
                    }
                    else
                    {
                        ProbeCompleted();
                    }
                }

                // Recorded for every attempt, so a retried probe reports two durations.
                TelemetryService.TrackRunDuration(probe, timer);
            });

            if (probesToRetry.Count > 0)
            {
                _logger.Log($"Re-running {probesToRetry.Count} probes that failed due to resource limits");

                foreach (var probe in probesToRetry)
                {
                    // Clears the first attempt's CaughtException; without this, a successful retry
                    // would still be read as faulted below and in GetExceptions.
                    probe.PrepareToBeRetried();
                    _logger.Log($"\tStarting {probe.ProbeName}");
                    var timer = Stopwatch.StartNew();
                    probe.Run(reportAnalysis, _logger);
                    timer.Stop();
                    var time = timer.Elapsed.ToString("mm\\:ss");
                    if (probe.CaughtException == null)
                    {
                        _logger.Log($"\tFinished {probe.ProbeName} Time : {time}");
                    }
                    else
                    {
                        _logger.Log(
                            $"*****Faulted {probe.ProbeName} Time : {time} Error: {probe.CaughtException.Message}\n\n");
                    }

                    TelemetryService.TrackRunDuration(probe, timer);
                    // Raised whatever the retry's outcome; there is no further attempt.
                    ProbeCompleted();
                }
            }
        }

        private bool ShouldRetrySynchronouslyAfter(Exception exception)
        {
            // Ordinal, case-sensitive substring match on one fixed error text; any other wording,
            // even with different casing, is not retried.
            return exception.Message.Contains("The server or the system has no more resources. Please contact Progress Technical Support. (748)");
        }

        public KeyValuePair<string, System.Exception>[] GetExceptions()
        {
            if (_probes != null)
            {
                var result = _probes.Where(r => r.CaughtException != null)
                    .Select(r => new KeyValuePair<string, Exception>(r.ProbeName, r.CaughtException));
                return result.ToArray();
            }
            else
            {
                // Unlike the post-processor loader, calling this before LoadProbes throws instead
                // of returning an empty array.
                throw new Exception("No Probes have been loaded.");
            }
        }
    }
}
