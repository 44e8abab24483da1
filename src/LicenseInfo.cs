namespace Brironix.ERPAnalyser.Core
{
    public static class LicenseInfo
    {
        /// <summary>
        /// A concatenation of constant pieces; only the first segment is interpolated.
        /// </summary>
        public static string Value { get; } = $"Brironix ERP Analyser {CurrentVersion.Value}\r\n\r\n" +
            "Copyright (c) 2016 Brironix Software Corporation\r\n\r\n" +
            "Warning: This computer program is protected by copyright law. Unauthorized reproduction and distribution of this program, or any portion may result in severe criminal and legal penalties.\r\n\r\n" +
            "Portions of this Software utilize\r\n" +
            "Newtonsoft.Json (Copyright (c) 2007 Alex Sample), CommandLineParser (Copyright (c) 2005 - 2015 Robin Example & Contributors), Microsoft.ApplicationInsights (Copyright (c) Microsoft Corporation) licensed under Open Source Initiative OSI - The MIT License (MIT, <https://opensource.org/licenses/mit-license.php>)\r\n\r\n" +
            "SharpZipLib (license: <http://icsharpcode.github.io/SharpZipLib>)\r\n\r\n" +
            "Microsoft.Bcl, Microsoft.Bcl.Async, Microsoft.Bcl.Build, Microsoft.Diagnostics.Tracing.EventSource.Redist (<https://www.microsoft.com/net/dotnet_library_license.htm>)\r\n\r\n" +
            "GLYPHICONS (<http://www.glyphicons.com/license>)\r\n\r\n" +
            "Portions of Font Awesome licensed under the SIL OFL 1.1 (<http://scripts.sil.org/OFL>)\r\n\r\n" +
            "When analysing the complexity of Crystal Reports, portions of the Software utilize products used under Software License Agreement: Business Objects © SAP.\r\n" +
            "When running Speed Tests, portions of NSpeedTest have been lifted licensed under Apache License 2.0 http://www.apache.org/licenses/LICENSE-2.0";
    }
}
