/*
 * Runs a Progress OpenEdge procedure with the batch client of the current pre-E10 environment and
 * waits for it. The procedure runs in the backup data folder, where it writes its data files.
 */
using System.Diagnostics;
using System.IO;

namespace Brironix.ERPAnalyser.Core
{
    public static class ProgressHelper
    {
        public enum OpenEdgeExitCode
        {
            ReturnText = 0
        }

        public static OpenEdgeExitCode RunOpenEdge(string scriptFile, string parameter, out string message)
        {
            var environment = Settings.Current.CurrentEnvironment;
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(environment.OpenEdgeInstallPath, "bin", "_progres.exe"),
                Arguments = $"-b -p \"{scriptFile}\" -pf \"{environment.ProPFPath}\" -param \"{parameter}\"",
                WorkingDirectory = Settings.Current.BackupDataDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["DLC"] = environment.OpenEdgeInstallPath;
            startInfo.EnvironmentVariables["PROPATH"] = environment.ProPath;

            using (var process = Process.Start(startInfo))
            {
                message = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (OpenEdgeExitCode)process.ExitCode;
            }
        }
    }
}
