/*
 * A constant switch that always reports E10 environments as shown.
 */
namespace Brironix.ERPAnalyser.Core
{
    public static class EnvironmentSettings
    {
        public static bool ShowE10Environments => true;
    }
}
