/*
 * Writes timestamped lines to the console, filtered by the configured LoggingLevel.
 */
using System;
using System.Diagnostics;
using RalmeRix.Logic.Service;

namespace RalmeRix.Logic
{
    public class Logger
    {
        private readonly Type _type;

        public Logger(IServiceConfig serviceConfig, Type type)
        {
            _type = type;
        }

        public void Log(string message, TraceLevel level, IServiceConfig serviceConfig, Exception exception = null)
        {
            // TraceLevel runs Off 0, Error 1, Warning 2, Info 3, Verbose 4, so a LoggingLevel of
            // Warning prints Error and Warning messages but not Info.
            if (level <= serviceConfig.LoggingLevel)
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {_type.Name}: {message}" + (exception == null ? "" : $" ({exception.Message})"));
        }
    }
}
