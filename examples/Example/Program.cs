/*
 * Example: runs the plug-ins in Probes/ and PostProcessors/ against an E10 database.
 * Usage: Example.exe <work folder> <connection string>
 */
using System;
using System.IO;
using System.Threading;
using Brironix.CloudFactory.EnvironmentDetection;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Schema;

namespace Example
{
    /// <summary>
    /// Sends each entry to the shared log file writer and then to the console, so the log file that
    /// is attached later holds the same lines as the screen.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void Log(LogEntry entry)
        {
            // Reads the writer from the shared settings on every call, so Main must have set it
            // before the first entry is logged, as it does before any probe runs.
            Settings.Current.LogFileWriter.Add(entry);
            Console.WriteLine(entry);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = Settings.Current;
            // args[0] is the work folder and args[1] the connection string; the version 10.2.700
            // matches the ^10\. pattern on the sample's StockLevels script, so that script can
            // run.
            settings.CurrentEnvironment = new BrironixEnvironment(new E10Environment { Name = "Sample", Version = "10.2.700", ConnectionString = args[1] });
            // CreateDirectory also returns a folder that already exists, so a second run reuses
            // the same Scripts, Data and Log folders, and FullName turns a relative work folder
            // into an absolute path.
            settings.BackupScriptsDirectory = Directory.CreateDirectory(Path.Combine(args[0], "Scripts")).FullName;
            settings.BackupDataDirectory = Directory.CreateDirectory(Path.Combine(args[0], "Data")).FullName;
            settings.BackupLogDirectory = Directory.CreateDirectory(Path.Combine(args[0], "Log")).FullName;
            // Needs BackupLogDirectory, set just above; every logged entry goes to analysis.log in
            // that folder from here on.
            settings.LogFileWriter = new LogFileWriter(Path.Combine(settings.BackupLogDirectory, "analysis.log"));

            var logger = new ConsoleLogger();
            var analysis = new ReportAnalysis();
            var probes = new ProbeLoader(logger);
            probes.LoadProbes();
            // Probes run before the post-processors so that their lines are already in the log
            // file when the post-processors attach it.
            probes.RunAllProbes(analysis);
            // The writer appends its queue about five times a second; let it catch up before the
            // post-processors attach the log file.
            Thread.Sleep(500);
            var postProcessors = new PostProcessorLoader(logger);
            postProcessors.LoadPostProcessors();
            postProcessors.RunAllPostProcessors(analysis);

            // Failures don't stop either stage; they are printed only after both stages have run,
            // keyed by the probe or post-processor name.
            foreach (var failure in probes.GetExceptions())
            {
                Console.WriteLine($"Probe {failure.Key} failed: {failure.Value.Message}");
            }
            foreach (var failure in postProcessors.GetExceptions())
            {
                Console.WriteLine($"Post-processor {failure.Key} failed: {failure.Value.Message}");
            }
            foreach (var logFile in analysis.Other.LogFiles)
            {
                Console.WriteLine($"Attached log file {logFile.Name}:{Environment.NewLine}{logFile.Contents}");
            }
            // Disposed last, after every entry has been logged and the attached files printed.
            settings.LogFileWriter.Dispose();
        }
    }
}
