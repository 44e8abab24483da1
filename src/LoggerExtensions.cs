/*
 * Convenience overloads that wrap a message and optional exception in a LogEntry of the right
 * severity and pass it to ILogger.Log; one debug-only variant instead appends straight to the log
 * file.
 */
using System;
using System.IO;

namespace Brironix.ERPAnalyser.Core
{
    public static class LoggerExtensions
    {
        public static void Log(this ILogger logger, string message)
        {
            logger.Log(new LogEntry(LoggingEventType.Information, message));
        }

        public static void LogInformation(this ILogger logger, string message, Exception exception)
        {
            logger.Log(new LogEntry(LoggingEventType.Information, message, exception));
        }

        public static void DebugLogInformation(this ILogger logger, string message, Exception exception)
        {
            if (!APISettings.DebugModeOn)
            {
                return;
            }
            // Bypasses the logger and the writer's queue and appends synchronously to the same
            // file, so this line can land ahead of entries still queued.
            var logFileName = Settings.Current.LogFileWriter.FileName;
            message =
                $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}] [Information] {message}{exception}{Environment.NewLine}";
            try
            {
                File.AppendAllText(logFileName, message);
            }
            catch (IOException ioException)
            {
                TelemetryService.TrackHandledException(ioException);
            }
        }

        public static void Log(this ILogger logger, Exception exception)
        {
            // The exception's own message becomes the entry text, at Error severity.
            logger.Log(new LogEntry(LoggingEventType.Error, exception.Message, exception));
        }

        public static void LogWarning(this ILogger logger, string message)
        {
            logger.LogWarning(message, null);
        }

        public static void LogWarning(this ILogger logger, string message, Exception exception)
        {
            logger.Log(new LogEntry(LoggingEventType.Warning, message, exception));
        }
    }
}
