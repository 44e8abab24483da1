using System;

namespace Brironix.ERPAnalyser.Core
{
    public static class DomainAccount
    {
        public static string Value
        {
            get
            {
                try
                {
                    return Environment.UserDomainName + "\\" + Environment.UserName;
                }
                catch (Exception ex)
                {
                    TelemetryService.TrackHandledException(ex);
                    // The domain lookup failed, but the bare user name can still identify the
                    // account.
                    try
                    {
                        return Environment.UserName;
                    }
                    catch (Exception innerEx)
                    {
                        TelemetryService.TrackHandledException(innerEx);
                        return "";
                    }
                }
            }
        }
    }
}
