/*
 * Service-wide settings read from program_setup by property name. IServiceConfig is the read-only
 * part used by database access, the queue and the logger.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace RalmeRix.Logic.Service
{
    public interface IServiceConfig
    {
        string DBServerName { get; }
        string DBDatabaseName { get; }
        string DBUserId { get; }
        string DBPassword { get; }
        /// <summary>
        /// Seconds; null means the 30-second default set in GEDatabaseAccess.
        /// </summary>
        int? DBCommandTimeout { get; }
        /// <summary>
        /// QueueServerId selects which queue_item rows this service runs and schedules; ServerId
        /// and ServiceId go into each queue_log row.
        /// </summary>
        string QueueServerId { get; }
        string ServerId { get; }
        string ServiceId { get; }
        /// <summary>
        /// Messages at or below this level are printed.
        /// </summary>
        TraceLevel LoggingLevel { get; }
        /// <summary>
        /// Both the delay before the work timer's first tick and its period, in seconds.
        /// </summary>
        int InitRunIntervalSeconds { get; }
    }

    public class ServiceConfig : IServiceConfig
    {
        public string PrirevexServiceName { get; set; }
        public string ServiceVersion { get; set; }
        public int InitRunIntervalSeconds { get; set; }
        public string EventLogSource { get; set; }
        public string DBServerName { get; set; }
        public string DBDatabaseName { get; set; }
        public string DBUserId { get; set; }
        public string DBPassword { get; set; }
        public int? DBCommandTimeout { get; set; }
        public string ServiceGEHealthUrl { get; set; }
        public string ServiceAddress { get; set; }
        public string ServicePort { get; set; }
        public string QueueServerId { get; set; }
        public string ServerId { get; set; }
        public string ServiceId { get; set; }
        public string RequiredDatabaseVersion { get; set; }
        public TraceLevel LoggingLevel { get; set; }
        public Dictionary<string, string> RmqSettings { get; set; }

        public string LoggingPort { get; set; }
        public string LoggingAddress { get; set; }
        public string LoggingType { get; set; }
        public string LoggingUsername { get; set; }
        public string LoggingPassword { get; set; }
        public string LoggingMailHost { get; set; }
        public string LoggingMailToAddress { get; set; }
        public string LoggingMailFromAddress { get; set; }
        public int LoggingMailInterval { get; set; }
    }
}
