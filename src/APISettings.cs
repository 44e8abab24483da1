/*
 * Process-wide mutable flags; DebugModeOn gates the extra direct log-file writes.
 */
using Newtonsoft.Json;

namespace Brironix.ERPAnalyser.Core
{
    public static class APISettings
    {
        public static bool UseStaging { get; set; }

        public static bool DebugModeOn { get; set; }
    }
}
