/*
 * The report that probes and post-processors fill in; so far only the log files attached to it.
 */
using System.Collections.Generic;
using System.IO;

namespace Brironix.ERPAnalyser.Schema
{
    public class ReportAnalysis
    {
        public OtherAnalysis Other { get; set; } = new OtherAnalysis();
    }

    public class OtherAnalysis
    {
        public List<FileAsset> LogFiles { get; set; } = new List<FileAsset>();
    }

    public class FileAsset
    {
        public string Name { get; set; }

        public string Contents { get; set; }

        public static FileAsset CreateFileAsset(string fileName)
        {
            return new FileAsset { Name = Path.GetFileName(fileName), Contents = File.ReadAllText(fileName) };
        }
    }
}
