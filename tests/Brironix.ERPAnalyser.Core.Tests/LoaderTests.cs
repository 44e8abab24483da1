/*
 * Runs the probe and post-processor loaders and checks that every loaded plug-in runs and raises
 * its completion event, that failures are collected by name, and that a probe failing for resource
 * limits runs a second time. A last test runs a single probe to see which SQL scripts it extracts.
 * The completion counters use Interlocked so that the count stays right if the events come from
 * other threads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brironix.ERPAnalyser.Schema;
using Xunit;

namespace Brironix.ERPAnalyser.Core.Tests
{
    /// <summary>
    /// Does nothing in RunInternal, so the test below sees only what the base Run does around it,
    /// such as extracting the scripts.
    /// </summary>
    public class ScriptedProbe : ProbeBase
    {
        public override string ProbeName => "ScriptedProbe";

        protected override void RunInternal(ReportAnalysis reportAnalysis)
        {
        }
    }

    public class LoaderTests : WorkFolderTest
    {
        [Fact]
        public void ProbeLoaderRunsEveryProbeAndRetriesAResourceLimitFailureOnce()
        {
            var logger = new TestLogger();
            var loader = new ProbeLoader(logger);
            var completed = 0;
            loader.ProbeCompleted += () => Interlocked.Increment(ref completed);

            loader.LoadProbes();
            loader.RunAllProbes(new ReportAnalysis());

            // Three probes are expected; the messages below name GoodProbe, FaultingProbe and
            // ResourceLimitedProbe.
            Assert.Equal(3, loader.AvailableProbes);
            Assert.Equal(3, completed);
            // ResourceLimitedProbe succeeded at its second attempt, so FaultingProbe is expected
            // to be the only failure left.
            var failure = Assert.Single(loader.GetExceptions());
            Assert.Equal("FaultingProbe", failure.Key);
            Assert.Equal("FaultingProbe failed", failure.Value.Message);
            Assert.Contains("SELECT 'GoodProbe';", logger.Messages);
            Assert.Contains("Re-running 1 probes that failed due to resource limits", logger.Messages);
            Assert.Contains("ResourceLimitedProbe ran at attempt 2", logger.Messages);
        }

        [Fact]
        public void PostProcessorLoaderRunsEveryPostProcessorAndCollectsItsFailures()
        {
            // Gives the log-files post-processor a file to attach; the Single check below expects
            // it to be the only file in the log folder.
            File.WriteAllText(Path.Combine(Settings.Current.BackupLogDirectory, "run.log"), "a line");
            var loader = new PostProcessorLoader(new TestLogger());
            var completed = 0;
            loader.PostProcessorCompleted += () => Interlocked.Increment(ref completed);
            var analysis = new ReportAnalysis();

            loader.LoadPostProcessors();
            loader.RunAllPostProcessors(analysis);

            Assert.Equal(2, loader.AvailablePostProcessors);
            Assert.Equal(2, completed);
            // The faulting post-processor is recorded, yet the completed count above still
            // includes it.
            Assert.Equal("FaultingPostProcessor", Assert.Single(loader.GetExceptions()).Key);
            Assert.Equal("run.log", Assert.Single(analysis.Other.LogFiles).Name);
        }

        [Fact]
        public void GetExceptionsBeforeLoading()
        {
            // Before loading, ProbeLoader throws a plain Exception, while PostProcessorLoader
            // returns an empty collection.
            Assert.Equal("No Probes have been loaded.", Assert.Throws<Exception>(() => new ProbeLoader(new TestLogger()).GetExceptions()).Message);
            Assert.Empty(new PostProcessorLoader(new TestLogger()).GetExceptions());
        }

        [Fact]
        public void ProbeRunExtractsTheScriptsForTheEnvironmentsVersion()
        {
            var probe = new ScriptedProbe();

            probe.Run(new ReportAnalysis(), new TestLogger());

            Assert.Null(probe.CaughtException);
            var scripts = Settings.Current.BackupScriptsDirectory;
            // The names are sorted because Directory.GetFiles does not promise an order; only
            // these two scripts may be extracted.
            Assert.Equal(new[] { "Common.sql", "Versioned.sql" }, Directory.GetFiles(scripts).Select(Path.GetFileName).OrderBy(name => name));
            // The extracted Versioned.sql is the copy for release 10, chosen to fit the
            // environment's version.
            Assert.Equal("SELECT 'release 10';", File.ReadAllText(Path.Combine(scripts, "Versioned.sql")).Trim());
        }
    }
}
