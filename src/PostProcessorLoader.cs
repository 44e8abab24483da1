/*
 * Finds post-processor plug-ins with MEF in a PostProcessors folder beside the running assembly,
 * then runs them all in parallel against one shared ReportAnalysis. LoadPostProcessors must be
 * called first. Until then the collection is null, the count is zero, running does nothing and
 * GetExceptions returns an empty array. Each post-processor catches its own exceptions, so a fault
 * is logged with its timing and collected afterwards by GetExceptions.
 */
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
    public class PostProcessorLoader
    {
        [ImportMany(typeof(PostProcessorBase))]
        private IEnumerable<PostProcessorBase> _postProcessors;

        private ILogger _logger;

        public event System.Action PostProcessorCompleted = delegate { };

        public PostProcessorLoader(ILogger logger)
        {
            _postProcessors = null;
            if (logger == null)
            {
                // A missing logger is rejected up front because every run and log line goes
                // through it.
                throw new System.NullReferenceException("A logger must be defined.");
            }

            _logger = logger;
        }

        public void LoadPostProcessors()
        {
            var catalog = new AggregateCatalog();
            var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            assemblyPath = Path.Combine(assemblyPath, "PostProcessors");
            catalog.Catalogs.Add(new DirectoryCatalog(assemblyPath));

            var container = new CompositionContainer(catalog);
            // Fills the ImportMany field from every PostProcessorBase subclass found in the
            // folder's assemblies.
            container.ComposeParts(this);
        }

        public int AvailablePostProcessors => _postProcessors?.Count() ?? 0;

        public IEnumerable<PostProcessorBase> LoadedPostProcessors
        {
            get { return _postProcessors; }
        }

        public void RunAllPostProcessors(ReportAnalysis reportAnalysis)
        {
            if (_postProcessors == null)
            {
                return;
            }

            Parallel.ForEach(_postProcessors, proc =>
            {
                _logger.Log($"\tThread {Task.CurrentId} - Starting {proc.Name}");
                var timer = Stopwatch.StartNew();
                proc.Run(reportAnalysis, _logger);
                timer.Stop();
                // Minutes and seconds only, so a run of 1 hour 2 minutes 3 seconds logs as
                // '02:03'.
                var time = timer.Elapsed.ToString("mm\\:ss");
                if (proc.CaughtException == null)
                {
                    _logger.Log($"\tThread {Task.CurrentId} - Finished {proc.Name} Time : {time}");
                }
                else
                {
                    _logger.Log(
                        $"*****Thread {Task.CurrentId} - Faulted {proc.Name} Time : {time} Error: {proc.CaughtException.Message}\n\n");
                }

                TelemetryService.TrackRunDuration(proc, timer);
                // Raised on worker threads after every post-processor, failed or not, so handlers
                // must be thread-safe.
                PostProcessorCompleted();
            });
        }

        public KeyValuePair<string, System.Exception>[] GetExceptions()
        {
            var result = _postProcessors?.Where(r => r.CaughtException != null)
                .Select(r => new KeyValuePair<string, System.Exception>(r.Name, r.CaughtException));
            return result?.ToArray() ?? new KeyValuePair<string, System.Exception>[0];
        }
    }
}
