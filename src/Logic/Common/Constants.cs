/*
 * Fixed values shared across the service: timer and log names, the folder for BM files, and Danish
 * message texts.
 */
using System;
using System.IO;

namespace RalmeRix.Logic.Common
{
    public static class Constants
    {
        public const int InitRunIntervalSeconds = 5;
        public const string EventLogName = "RalmeRix";
        /// <summary>
        /// Resolved under the application's base directory; the download jobs write here and
        /// DeleteBMFiles empties it.
        /// </summary>
        public static readonly string BMFilesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BMFiles");
    }

    public static class Messages
    {
        public const string NoDatabaseAccess = "Ingen adgang til databasen {1} på {0} som {2} med adgangskoden {3}.";
        public const string ServiceTerminatesItself = "Servicen stopper sig selv.";
    }
}
