// Stand-in for SQL Prompt's logging service (ZalriLio.SqlPrompt.Core.Logging): hands on to log4net.
using System;
using log4net;

namespace ZalriLio.SqlPrompt.Core.Logging
{
    public static class LogService
    {
        public static ILog GetLogger(Type type)
        {
            return LogManager.GetLogger(type);
        }
    }
}
