/*
 * The one shared set of run settings: the selected environment, the folders that scripts, their
 * data and the log files go to, and the writer of the log file.
 */
namespace Brironix.ERPAnalyser.Core
{
    public class Settings
    {
        public static Settings Current { get; } = new Settings();

        public BrironixEnvironment CurrentEnvironment { get; set; }

        public string BackupScriptsDirectory { get; set; }

        public string BackupDataDirectory { get; set; }

        public string BackupLogDirectory { get; set; }

        public LogFileWriter LogFileWriter { get; set; }
    }
}
