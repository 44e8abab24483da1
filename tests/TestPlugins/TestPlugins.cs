/*
 * Plug-ins that the loader tests find in Probes/ and PostProcessors/: one that succeeds, one that
 * fails, and a probe that fails on the resource limit at its first attempt only. Each probe
 * extracts the embedded script at its start, and the good one reads it.
 */
using System;
using System.IO;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Schema;

namespace TestPlugins
{
    public class GoodProbe : ProbeBase
    {
        public override string ProbeName => "GoodProbe";

        protected override void RunInternal(ReportAnalysis reportAnalysis)
        {
            Logger.Log(File.ReadAllText(Path.Combine(Settings.Current.BackupScriptsDirectory, "Good.sql")).Trim());
        }
    }

    public class FaultingProbe : ProbeBase
    {
        public override string ProbeName => "FaultingProbe";

        protected override void RunInternal(ReportAnalysis reportAnalysis)
        {
            throw new InvalidOperationException("FaultingProbe failed");
        }
    }

    public class ResourceLimitedProbe : ProbeBase
    {
        private int _attempts;

        public override string ProbeName => "ResourceLimitedProbe";

        protected override void RunInternal(ReportAnalysis reportAnalysis)
        {
            if (++_attempts == 1)
            {
                throw new Exception("The server or the system has no more resources. Please contact Progress Technical Support. (748)");
            }
            Logger.Log($"ResourceLimitedProbe ran at attempt {_attempts}");
        }
    }

    public class LogFilesPostProcessor : PostProcessorBase
    {
        public override string Name => "LogFilesPostProcessor";

        protected override void RunInternal(ReportAnalysis reportAnalysis)
        {
            Utils.AddLogFilesToAnalysis(reportAnalysis);
        }
    }

    public class FaultingPostProcessor : PostProcessorBase
    {
        public override string Name => "FaultingPostProcessor";

        protected override void RunInternal(ReportAnalysis reportAnalysis)
        {
            throw new InvalidOperationException("FaultingPostProcessor failed");
        }
    }
}
