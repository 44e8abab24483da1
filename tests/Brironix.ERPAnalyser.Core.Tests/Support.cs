/*
 * What the library's caller hands in, as the tests do it: a logger, a pre-E10 environment, and
 * Settings.Current pointed at fresh script, data and log folders for each test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brironix.CloudFactory.EnvironmentDetection;

namespace Brironix.ERPAnalyser.Core.Tests
{
    /// <summary>
    /// Records every entry in a ConcurrentQueue, so entries logged from other threads can be
    /// inspected safely by the test.
    /// </summary>
    public class TestLogger : ILogger
    {
        public ConcurrentQueue<LogEntry> Entries { get; } = new ConcurrentQueue<LogEntry>();

        /// <summary>
        /// Computed again on each read from whatever the queue holds at that moment.
        /// </summary>
        public IEnumerable<string> Messages => Entries.Select(entry => entry.Message);

        public void Log(LogEntry entry)
        {
            Entries.Enqueue(entry);
        }
    }

    /// <summary>
    /// A plain property bag for IPreE10Environment, of which UsePreE10 fills only the OpenEdge
    /// paths and the DB level and patch.
    /// </summary>
    public class PreE10Environment : IPreE10Environment
    {
        public string EnvironmentName { get; set; }
        public string SearchName { get; set; }
        public AppServerDBType DBType { get; set; }
        public string ConnectionString { get; set; }
        public string OpenEdgeInstallPath { get; set; }
        public string OpenEdgeDBPath { get; set; }
        public string ProPFPath { get; set; }
        public string ProPath { get; set; }
        public string ProgRootDir { get; set; }
        public string OpenEdgeVersion { get; set; }
        public bool OpenEdgeIs64Bit { get; set; }
        public int DBLevel { get; set; }
        public string DBPatchLevel { get; set; }
        public string DSN { get; set; }
    }

    public abstract class WorkFolderTest : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own GUID-named folder under the temp path, so tests never
        /// share files.
        /// </summary>
        protected readonly string WorkFolder = Path.Combine(Path.GetTempPath(), "erpanalyser-tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one: it points
        /// Settings.Current's script, data and log folders into the work folder and resets the
        /// environment. Settings.Current is static, and tests that change it rely on this reset.
        /// </summary>
        protected WorkFolderTest()
        {
            Settings.Current.BackupScriptsDirectory = Directory.CreateDirectory(Path.Combine(WorkFolder, "scripts")).FullName;
            Settings.Current.BackupDataDirectory = Directory.CreateDirectory(Path.Combine(WorkFolder, "data")).FullName;
            Settings.Current.BackupLogDirectory = Directory.CreateDirectory(Path.Combine(WorkFolder, "log")).FullName;
            // This is the default environment; tests that need the SQL fixture call UseE10 again
            // with its connection string.
            UseE10("10.1.400", "Data Source=127.0.0.1,1;Initial Catalog=Inventory");
        }

        protected static void UseE10(string version, string connectionString)
        {
            Settings.Current.CurrentEnvironment = new BrironixEnvironment(new E10Environment { Version = version, ConnectionString = connectionString });
        }

        /// <summary>
        /// A pre-E10 environment whose batch client is the OpenEdge stand-in built under stubs/.
        /// </summary>
        protected static void UsePreE10()
        {
            // The path is resolved from the test assembly's base directory, so it depends on how
            // deep the build output folder sits below the folder holding stubs.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            Settings.Current.CurrentEnvironment = new BrironixEnvironment(new PreE10Environment
            {
                OpenEdgeInstallPath = Path.Combine(stubs, "OpenEdge"), ProPFPath = "client.pf", ProPath = ".", DBLevel = 905, DBPatchLevel = "1"
            });
        }

        protected string WriteScript(string fileName, string text)
        {
            // The file is written into whatever scripts folder Settings.Current names right now,
            // and the full path is returned, which RunOpenEdge is expected to return for .p
            // scripts.
            var path = Path.Combine(Settings.Current.BackupScriptsDirectory, fileName);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // The recursive delete removes everything the test wrote under the work folder,
            // including its scripts, data and log subfolders.
            Directory.Delete(WorkFolder, true);
        }
    }
}
