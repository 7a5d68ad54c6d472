// Plain stand-ins for SQL Prompt's usage and error reporting services (ZalriLio.SQLPrompt.UsageReporting):
// they send nothing. The usage reporter logs the event; the error reporter writes the error to standard error.
using System;
using log4net;

namespace ZalriLio.SQLPrompt.UsageReporting.UsageData
{
    public static class ProductUsage
    {
        public enum ProductUsageEventType
        {
            TabHistoryUsed
        }
    }
}

namespace ZalriLio.SQLPrompt.UsageReporting.UsageData.Reporting
{
    public sealed class UsageReportingService
    {
        private static readonly ILog s_Logger = LogManager.GetLogger(typeof(UsageReportingService));

        private readonly bool _enabled;

        private UsageReportingService(bool enabled)
        {
            _enabled = enabled;
        }

        public static UsageReportingService GetUsageReporter(bool enabled)
        {
            return new UsageReportingService(enabled);
        }

        public void ReportProductUsage(ProductUsage.ProductUsageEventType eventType)
        {
            if (_enabled)
            {
                s_Logger.InfoFormat("Product usage: {0}", eventType);
            }
        }
    }
}

namespace ZalriLio.SQLPrompt.UsageReporting.ErrorReporting
{
    public static class ErrorReporter
    {
        public static void ShowError(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }

        public static void SendErrorWithRateLimit(string message, Exception exception)
        {
            Console.Error.WriteLine($"{message}: {exception}");
        }
    }
}
