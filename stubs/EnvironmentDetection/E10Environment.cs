/*
 * Stand-in for the environment detection library, which is not available here: a plain E10
 * environment record with the members BrironixEnvironment reads, and where its licence comes from.
 * It detects nothing; the caller fills it in.
 */
using System.Collections.Generic;

namespace Brironix.CloudFactory.EnvironmentDetection
{
    public enum LicenseSource
    {
        Database,
        Folder
    }

    public class E10Environment
    {
        public string Name { get; set; }
        public bool HasUnicodeDb { get; set; }
        public string Version { get; set; }
        public string ConnectionString { get; set; }
        public string ServerDirectory { get; set; }
        public IList<string> AssemblyFileSystem { get; set; }
        public IList<string> ExternalsStorage { get; set; }
        public LicenseSource LicenseSource { get; set; }
        public string LicenseFolder { get; set; }
        public string SSRSUrl { get; set; }
    }
}
