/*
 * Codes for the app-server database kind and for pre-E10 versus E10 environments.
 */
namespace Brironix.ERPAnalyser.Core
{
    public enum AppServerDBType
    {
        Progress = 0,
        SQLAnsi = 1,
        SQLUnicode = 2
    }

    public enum BrironixEnvironmentType
    {
        PreE10 = 1,
        E10 = 2
    }
}
