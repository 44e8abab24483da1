/*
 * Read-only description of one pre-E10 environment: its names, AppServerDBType, connection string
 * and DSN, OpenEdge install, database and version details, the ProPF, Pro and program-root paths,
 * and DB levels.
 */
namespace Brironix.ERPAnalyser.Core
{
    public interface IPreE10Environment
    {
        string EnvironmentName { get; }
        string SearchName { get; }
        AppServerDBType DBType { get; }
        string ConnectionString { get; }
        string OpenEdgeInstallPath { get; }
        string OpenEdgeDBPath { get; }
        string ProPFPath { get; }
        string ProPath { get; }
        string ProgRootDir { get; }
        string OpenEdgeVersion { get; }
        bool OpenEdgeIs64Bit { get; }
        int DBLevel { get; }
        string DBPatchLevel { get; }
        string DSN { get; }
    }
}
