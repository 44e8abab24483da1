/*
 * Base class for probes found through MEF by way of InheritedExport. Run first extracts the
 * embedded resources of the subclass's assembly and then calls RunInternal. Any exception from
 * either step is caught into a log entry and CaughtException, so the loader can still inspect a
 * failed probe.
 */
using System;
using System.ComponentModel.Composition;
using Brironix.ERPAnalyser.Schema;

namespace Brironix.ERPAnalyser.Core
{
    [InheritedExport(typeof(ProbeBase))]
    public abstract class ProbeBase
    {
        protected abstract void RunInternal(ReportAnalysis reportAnalysis);

        /// <summary>
        /// Clears the previous failure so the loader's check after a retry sees only the new
        /// outcome; overrides should call this base.
        /// </summary>
        public virtual void PrepareToBeRetried()
        {
            CaughtException = null;
        }

        public abstract string ProbeName { get; }

        public Exception CaughtException { get; private set; }

        protected ILogger Logger { get; private set; }

        public void Run(ReportAnalysis reportAnalysis, ILogger logger)
        {
            Logger = logger;

            try
            {
                Utils.ExtractEmbeddedResourceFromTypeAssembly(GetType());
                RunInternal(reportAnalysis);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                CaughtException = ex;
            }
        }

        protected void LogWarning(string message)
        {
            Logger.LogWarning($"{ProbeName}: {message}");
        }

        protected void LogWarning(string message, Exception exception)
        {
            Logger.LogWarning($"{ProbeName}: {message}", exception);
        }
    }
}
