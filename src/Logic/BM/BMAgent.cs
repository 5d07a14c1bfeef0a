/*
 * Runs the BM jobs that the queue calls for and schedules them. InitWork checks the database
 * version and, if it matches, makes sure one queue item per job exists. BMCommandManager later
 * maps each queue command to the job method of the same name. Each job returns a text that
 * QueueManager writes to the queue log. The download jobs save each BM response as a file under
 * Constants.BMFilesFolder, which DeleteBMFiles empties again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RalmeRix.BMIntegration;
using RalmeRix.Common;
using RalmeRix.DataAccess;
using RalmeRix.Logic.Common;

namespace RalmeRix.Logic.BM
{
    public class BMAgent
    {
        private readonly ServiceBM _serviceBM;
        private readonly IDatabaseAccessFactory _databaseAccessFactory;
        private readonly BMConfigurationRepository _bmConfig;
        private readonly CancellationToken _cancellationToken;
        private readonly IFileSystem _fileSystem;
        private bool _shouldServiceStop;

        public BMAgent(ServiceBM serviceBM, IDatabaseAccessFactory databaseAccessFactory, BMConfigurationRepository bmConfig, CancellationToken cancellationToken, IFileSystem fileSystem)
        {
            _serviceBM = serviceBM;
            _databaseAccessFactory = databaseAccessFactory;
            _bmConfig = bmConfig;
            _cancellationToken = cancellationToken;
            _fileSystem = fileSystem;
        }

        public bool InitWork()
        {
            using (var databaseAccess = _databaseAccessFactory.CreateDatabaseAccess())
            {
                var version = databaseAccess.GetDatabaseVersion();
                // Compared as exact strings, so a null version or a different spelling such as
                // 13.3 against 13.3.0 fails the check.
                if (version != _bmConfig.RequiredDatabaseVersion)
                {
                    new Logger(_bmConfig, typeof(BMAgent)).Log($"Databasen har version {version}, servicen kræver {_bmConfig.RequiredDatabaseVersion}", TraceLevel.Error, _bmConfig);
                    // Only sets the flag that ShouldServiceStop reports; the agent itself stops
                    // nothing.
                    _shouldServiceStop = true;
                    return false;
                }

                // Første kørsel i dag på starttidspunktet
                void AddJob(string command, TimeSpan startTime, int interval) => databaseAccess.AddQueueItemIfMissing(_bmConfig.QueueServerId, command, DateTime.Today + startTime, interval);
                // A job's first run is today at its start time even if that time has passed. For
                // example, a 02:00 start read at 09:00 is already overdue, runs on the next queue
                // pass, and is then moved on by its interval in minutes.
                AddJob(nameof(BasedataImport), _bmConfig.BasedataImportStartTime, _bmConfig.BasedataImportInterval);
                AddJob(nameof(MessageRetrieve), _bmConfig.MessageRetrieveStartTime, _bmConfig.MessageRetrieveInterval);
                AddJob(nameof(ServiceMaalRetrieve), _bmConfig.ServiceMaalRetrieveStartTime, _bmConfig.ServiceMaalRetrieveInterval);
                AddJob(nameof(DeleteBMFiles), _bmConfig.DeleteBMFilesStartTime, _bmConfig.DeleteBMFilesInterval);
                AddJob(nameof(CleanUpQueueLog), _bmConfig.CleanUpQueueLogStartTime, _bmConfig.CleanUpQueueLogInterval);
            }
            return true;
        }

        public bool ShouldServiceStop() => _shouldServiceStop;

        public int GetSFCQueueitemOverdueJobsCount()
        {
            using (var databaseAccess = _databaseAccessFactory.CreateDatabaseAccess())
                return databaseAccess.GetOverdueQueueItems(_bmConfig.QueueServerId).Rows.Count;
        }

        public bool IsReadyToWork(out Exception exception)
        {
            exception = null;
            try
            {
                // This read is the readiness probe: its result is discarded, and any exception,
                // whether from the network or an HTTP error, makes the agent not ready.
                _serviceBM.Read(_bmConfig.ServiceBMSagsbehandlingUrl);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return exception == null;
        }

        public string BasedataImport() => SaveBMData(nameof(BasedataImport), _bmConfig.ServiceBMKonfigurationUrl);

        public string MessageRetrieve() => SaveBMData(nameof(MessageRetrieve), _bmConfig.ServiceBMBeskedfordelerUrl);

        public string ServiceMaalRetrieve() => SaveBMData(nameof(ServiceMaalRetrieve), _bmConfig.ServiceBMSagsbehandlingUrl);

        /// <summary>
        /// Deletes every file in the folder regardless of age, including files saved moments
        /// earlier; if one delete throws, the remaining files stay and the job fails.
        /// </summary>
        public string DeleteBMFiles()
        {
            var files = _fileSystem.GetFiles(Constants.BMFilesFolder);
            foreach (var file in files)
                _fileSystem.DeleteFile(file);
            return $"{files.Length} BM-filer slettet";
        }

        /// <summary>
        /// With CleanUpQueueLogRetentionDays at 30, rows logged more than 30 days before now are
        /// deleted; 0 clears everything logged before now.
        /// </summary>
        public string CleanUpQueueLog()
        {
            using (var databaseAccess = _databaseAccessFactory.CreateDatabaseAccess())
                return databaseAccess.DeleteQueueLogOlderThan(DateTime.Now.AddDays(-_bmConfig.CleanUpQueueLogRetentionDays)) + " rækker slettet fra køloggen";
        }

        private string SaveBMData(string job, string serviceUrl)
        {
            // Cancellation is checked only before the download; a request already running is not
            // interrupted.
            _cancellationToken.ThrowIfCancellationRequested();
            var data = _serviceBM.Read(serviceUrl);
            // The millisecond timestamp keeps the files of repeated runs apart: the job name, an
            // underscore, the yyyyMMddHHmmssfff time, then .txt.
            var path = Path.Combine(Constants.BMFilesFolder, $"{job}_{DateTime.Now:yyyyMMddHHmmssfff}.txt");
            _fileSystem.WriteAllText(path, data);
            // The tests strip this exact prefix to find the saved file, so changing the wording
            // breaks them.
            return "BM-data gemt i " + path;
        }
    }

    public class BMCommandManager : CommandManager
    {
        private readonly BMAgent _bmAgent;
        private readonly BMConfigurationRepository _bmConfig;

        public BMCommandManager(BMAgent bmAgent, BMConfigurationRepository bmConfig)
        {
            _bmAgent = bmAgent;
            _bmConfig = bmConfig;
        }

        /// <summary>
        /// Queue rows hold the method names written by InitWork. Renaming a job method changes both
        /// sides, but rows already in the database keep the old name and end in GEException here.
        /// </summary>
        public override string ExecuteCommand(string command)
        {
            switch (command)
            {
                case nameof(BMAgent.BasedataImport): return _bmAgent.BasedataImport();
                case nameof(BMAgent.MessageRetrieve): return _bmAgent.MessageRetrieve();
                case nameof(BMAgent.ServiceMaalRetrieve): return _bmAgent.ServiceMaalRetrieve();
                case nameof(BMAgent.DeleteBMFiles): return _bmAgent.DeleteBMFiles();
                case nameof(BMAgent.CleanUpQueueLog): return _bmAgent.CleanUpQueueLog();
                default: throw new GEException($"Ukendt kommando '{command}' i køen {_bmConfig.QueueServerId}");
            }
        }
    }
}
