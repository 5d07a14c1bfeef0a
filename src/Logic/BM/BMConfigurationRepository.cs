/*
 * Settings for the BM jobs on top of ServiceConfig, filled from program_setup by property name, so
 * each property name is also a row name in that table.
 */
using System;
using RalmeRix.Logic.Service;

namespace RalmeRix.Logic.BM
{
    public class BMConfigurationRepository : ServiceConfig
    {
        public string KommuneCVRnr { get; set; }

        public string ServiceBMCertificateSerialNumber { get; set; }
        public string ServiceBMSagsbehandlingUrl { get; set; }
        public string ServiceBMKonfigurationUrl { get; set; }
        public string ServiceBMBeskedfordelerUrl { get; set; }
        public string ServiceBMDokumentUrl { get; set; }

        /// <summary>
        /// The Interval values are minutes added to a job's run time after each run; the StartTime
        /// values are times of day added to today's date for the first run.
        /// </summary>
        public int BasedataImportInterval { get; set; }
        public TimeSpan BasedataImportStartTime { get; set; }
        public int UpdateCredentialsIntervalDays { get; set; }
        public TimeSpan UpdateCredentialsStartTime { get; set; }
        public int MessageRetrieveInterval { get; set; }
        public TimeSpan MessageRetrieveStartTime { get; set; }
        public int DeleteBMFilesInterval { get; set; }
        public TimeSpan DeleteBMFilesStartTime { get; set; }
        public int ServiceMaalRetrieveInterval { get; set; }
        public TimeSpan ServiceMaalRetrieveStartTime { get; set; }

        public string FileDomainName { get; set; }
        public string FileDomainUserId { get; set; }
        public string FileDomainPassword { get; set; }

        public TimeSpan CleanUpQueueLogStartTime { get; set; }
        /// <summary>
        /// Number of days a queue log row is kept before CleanUpQueueLog deletes it.
        /// </summary>
        public int CleanUpQueueLogRetentionDays { get; set; }
        public int CleanUpQueueLogInterval { get; set; }
    }
}
