/*
 * Base class for post-processors found through MEF: InheritedExport exports every subclass as
 * PostProcessorBase, which is what the loader imports. Run records the logger and calls
 * RunInternal. Any exception becomes a log entry plus CaughtException, so one failure never
 * escapes to the other post-processors running alongside.
 */
using System;
using System.ComponentModel.Composition;
using Brironix.ERPAnalyser.Schema;

namespace Brironix.ERPAnalyser.Core
{
    [InheritedExport(typeof(PostProcessorBase))]
    public abstract class PostProcessorBase
    {
        protected abstract void RunInternal(ReportAnalysis reportAnalysis);

        public abstract string Name { get; }

        public Exception CaughtException { get; private set; }

        protected ILogger Logger { get; private set; }

        public void Run(ReportAnalysis reportAnalysis, ILogger logger)
        {
            Logger = logger;

            try
            {
                RunInternal(reportAnalysis);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                // Set only on failure, and not cleared by a later successful Run.
                CaughtException = ex;
            }
        }

        protected void LogWarning(string message)
        {
            Logger.LogWarning($"{Name}: {message}");
        }

        protected void LogWarning(string message, Exception exception)
        {
            Logger.LogWarning($"{Name}: {message}", exception);
        }
    }
}
