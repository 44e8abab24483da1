/*
 * Severity levels ordered from Debug (0) up to Fatal (4).
 */
namespace Brironix.ERPAnalyser.Core
{
    public enum LoggingEventType { Debug, Information, Warning, Error, Fatal };
}
