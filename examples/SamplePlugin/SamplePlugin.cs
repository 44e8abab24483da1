/*
 * A sample plug-in: a probe that runs its embedded SQL script and an E10 probe script, and a
 * post-processor that attaches the log files to the analysis.
 */
using System;
using System.Linq;
using Brironix.ERPAnalyser.Core;
using Brironix.ERPAnalyser.Schema;

namespace SamplePlugin
{
    /// <summary>
    /// One row of the StockLevels query, whose column aliases match these property names.
    /// </summary>
    public class StockLevel
    {
        public string PartNum { get; set; }
        public long OnHand { get; set; }
    }

    /// <summary>
    /// PartsProbe passes this name to RunProbeScript; the pattern accepts any version starting with
    /// 10., such as the example's 10.2.700.
    /// </summary>
    [ProbeScript("StockLevels", VersionRegex = @"^10\.")]
    public class StockLevelsScript : ProbeScript<StockLevel[]>
    {
        public override StockLevel[] Run()
        {
            // Adds up the on-hand quantity of every bin of a part, giving one row per part in
            // part-number order.
            return Db.ExecuteQuery<StockLevel>("SELECT PartNum, SUM(OnHandQty) AS OnHand FROM PartBin GROUP BY PartNum ORDER BY PartNum").ToArray();
        }
    }

    public class PartsProbe : ProbeBase
    {
        public override string ProbeName => "PartsProbe";

        protected override void RunInternal(ReportAnalysis reportAnalysis)
        {
            // Runs the script named Parts on the current environment's default connection and logs
            // the result as text.
            var parts = Utils.ExecuteSQLScript(Settings.Current.CurrentEnvironment.SQLDefaultConnectionString, "Parts");
            Logger.Log($"Parts:{Environment.NewLine}{parts}");

            // The type argument must be the StockLevel[] result type that the StockLevels script
            // declares.
            var stockLevels = Utils.RunProbeScript<StockLevel[]>("StockLevels");
            Logger.Log("Stock levels: " + string.Join(", ", stockLevels.Select(level => $"{level.PartNum} {level.OnHand}")));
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
}
