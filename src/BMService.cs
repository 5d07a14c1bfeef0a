using System;
using System.ComponentModel;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel.Channels;
using RalmeRix.BMIntegration;
using RalmeRix.Common;
using RalmeRix.DataAccess;
using RalmeRix.PrireVexAPI;
using RalmeRix.Logic;
using RalmeRix.Logic.BM;
using RalmeRix.Logic.Common;
using RalmeRix.Logic.Service;
using Topshelf.Runtime;

namespace RalmeRix.BMService
{
    /// <summary>
    /// This class defines prirevex service used for Byg og Miljø.
    /// </summary>
    public class BMService : PrirevexServiceBase
    {
        readonly object _lock = new object();
        private BMConfigurationRepository _bmServiceConfig;
        private IContainer components;
        protected sealed override IServiceConfig ServiceConfig
        {
            get => _bmServiceConfig;
            set
            {
                try
                {
                    var serviceName = ((AssemblyTitleAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0]).Title;
                    _bmServiceConfig = new BMConfigurationRepository
                    {
                        PrirevexServiceName = serviceName,
                        ServiceVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        InitRunIntervalSeconds = Constants.InitRunIntervalSeconds,
                        EventLogSource = serviceName,
                        DBServerName = ConfigurationManager.AppSettings.Get("ServerName"),
                        DBDatabaseName = ConfigurationManager.AppSettings.Get("DatabaseName"),
                        DBUserId = ConfigurationManager.AppSettings.Get("UserId"),
                        DBPassword = ConfigurationManager.AppSettings.Get("Password"),
                        DBCommandTimeout = int.TryParse(ConfigurationManager.AppSettings.Get("DBCommandTimeout"), out var commandTimeout) ? commandTimeout < 0 ? null : (int?) commandTimeout : null,
                        ServiceGEHealthUrl = string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("ServiceGEHealthUrl")) ? "http://health.monitor.example/HealthMonitorService.svc" : ConfigurationManager.AppSettings.Get("ServiceGEHealthUrl"),
                        ServiceAddress = ConfigurationManager.AppSettings.Get("ServiceAddress"),
                        ServicePort = ConfigurationManager.AppSettings.Get("ServicePort"),
                        QueueServerId = "BOM", // Server-id til kø hos PrireVex D:
                        ServerId = "BM_srv", // Server-id til log hos PrireVex D:
                        ServiceId = "srv_BygogMiljoe", // Service-id til log hos PrireVex DI:
                        RequiredDatabaseVersion = "13.3.0",
                    };

                    var databaseFactory = new GEDatabaseAccessFactory(_bmServiceConfig);
                    using (var databaseAccess = databaseFactory.CreateDatabaseAccess())
                    {
                        var BMConfig = databaseAccess.GetBMConfiguration();
                        var loggingConfig = databaseAccess.GetLoggingConfiguration();
                        _bmServiceConfig.KommuneCVRnr = BMConfig.KommuneCVRnr;

                        _bmServiceConfig.ServiceBMCertificateSerialNumber = BMConfig.ServiceBMCertificateSerialNumber;
                        _bmServiceConfig.ServiceBMSagsbehandlingUrl = BMConfig.ServiceBMSagsbehandlingUrl;
                        _bmServiceConfig.ServiceBMKonfigurationUrl = BMConfig.ServiceBMKonfigurationUrl;
                        _bmServiceConfig.ServiceBMBeskedfordelerUrl = BMConfig.ServiceBMBeskedfordelerUrl;
                        _bmServiceConfig.ServiceBMDokumentUrl = BMConfig.ServiceBMDokumentUrl;

                        _bmServiceConfig.BasedataImportInterval = BMConfig.BasedataImportInterval;
                        _bmServiceConfig.BasedataImportStartTime = BMConfig.BasedataImportStartTime;
                        _bmServiceConfig.UpdateCredentialsIntervalDays = BMConfig.UpdateCredentialsIntervalDays;
                        _bmServiceConfig.UpdateCredentialsStartTime = BMConfig.UpdateCredentialsStartTime;

                        _bmServiceConfig.MessageRetrieveInterval = BMConfig.MessageRetrieveInterval;
                        _bmServiceConfig.MessageRetrieveStartTime = BMConfig.MessageRetrieveStartTime;

                        _bmServiceConfig.DeleteBMFilesInterval = BMConfig.DeleteBMFilesInterval;
                        _bmServiceConfig.DeleteBMFilesStartTime = BMConfig.DeleteBMFilesStartTime;

                        _bmServiceConfig.ServiceMaalRetrieveInterval = BMConfig.ServiceMaalRetrieveInterval;
                        _bmServiceConfig.ServiceMaalRetrieveStartTime = BMConfig.ServiceMaalRetrieveStartTime;

                        _bmServiceConfig.FileDomainName = BMConfig.FileDomainName;
                        _bmServiceConfig.FileDomainUserId = BMConfig.FileDomainUserId;
                        _bmServiceConfig.FileDomainPassword = BMConfig.FileDomainPassword;

                        _bmServiceConfig.CleanUpQueueLogStartTime = BMConfig.CleanUpQueueLogStartTime;
                        _bmServiceConfig.CleanUpQueueLogRetentionDays = BMConfig.CleanUpQueueLogRetentionDays;
                        _bmServiceConfig.CleanUpQueueLogInterval = BMConfig.CleanUpQueueLogInterval;

                        _bmServiceConfig.LoggingLevel = BMConfig.LoggingLevel;

                        _bmServiceConfig.RmqSettings = databaseAccess.GetRMQSettings();

                        // Logging
                        _bmServiceConfig.LoggingPort = loggingConfig.LoggingPort;
                        _bmServiceConfig.LoggingAddress = loggingConfig.LoggingAddress;
                        _bmServiceConfig.LoggingType = loggingConfig.LoggingType;
                        _bmServiceConfig.LoggingUsername = loggingConfig.LoggingUsername;
                        _bmServiceConfig.LoggingPassword = loggingConfig.LoggingPassword;
                        _bmServiceConfig.LoggingMailHost = loggingConfig.LoggingMailHost;
                        _bmServiceConfig.LoggingMailToAddress = loggingConfig.LoggingMailToAddress;
                        _bmServiceConfig.LoggingMailFromAddress = loggingConfig.LoggingMailFromAddress;
                        _bmServiceConfig.LoggingMailInterval = loggingConfig.LoggingMailInterval;
                    }
                }
                catch (Exception ex)
                {
                    var serviceName = ((AssemblyTitleAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0]).Title;

                    // lav evt. ny eventlog source
                    if (!EventLog.SourceExists(serviceName))
                    {
                        EventLog.CreateEventSource(new EventSourceCreationData(serviceName, Constants.EventLogName));
                    }

                    EventLog.Source = serviceName;
                    EventLog.Log = Constants.EventLogName;
                    EventLog.WriteEntry("Error reading service configuration:" + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);

                    throw;
                }
            }
        }

        protected sealed override Logger Logger { get; set; }

        protected override void InitWork()
        {
            try
            {
                lock (_lock)
                {
                    if (IsWorking)
                        return;

                    IsWorking = true;
                }

                //------------------------------------------------------------------
                // Initialiser BM-agent
                //------------------------------------------------------------------
                IDatabaseAccessFactory dbAccessFactory = new GEDatabaseAccessFactory(_bmServiceConfig);
                using (IDatabaseAccess dba = dbAccessFactory.CreateDatabaseAccess())
                {
                    if (!dba.IsConnected(out Exception ex))
                    {
                        var msg = string.Format(Messages.NoDatabaseAccess, _bmServiceConfig.DBServerName, _bmServiceConfig.DBDatabaseName, _bmServiceConfig.DBUserId, "*****") + "\n" + Messages.ServiceTerminatesItself;
                        Logger.Log(msg, TraceLevel.Error, _bmServiceConfig, ex);
                        Stop();
                        return;
                    }

                    var bmService = new ServiceBM(_bmServiceConfig);
                    IFileSystem fileSystem = new FileSystem();
                    BMAgent bmAgent = new BMAgent(bmService, dbAccessFactory, _bmServiceConfig, _cancellationToken, fileSystem);

                    // Start BM-agent
                    if (!bmAgent.InitWork())
                    {
                        if (bmAgent.ShouldServiceStop())
                        {
                            Stop();
                            return;
                        }
                    }

                    // Create host
                    CreateServiceHost(dbAccessFactory);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Serviceafviklingen fejlede", TraceLevel.Error, _bmServiceConfig, ex);
            }
            finally
            {
                lock (_lock)
                {
                    IsWorking = false;
                }
            }
        }

        protected override void Work(object o)
        {
            var started = false;
            try
            {
                Logger.Log("Work Begin", TraceLevel.Verbose, _bmServiceConfig);

                if (!(o is CancellationToken))
                {
                    Logger.Log("object passed to work was not of type cancellationtoken", TraceLevel.Error, _bmServiceConfig);
                    return;
                }

                var cancellationToken = (CancellationToken)o;
                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.Log("Work End (cancelled)", TraceLevel.Verbose, _bmServiceConfig);
                    return;
                }

                // Check if stopping is in progress already
                lock (_lock)
                {
                    if (IsWorking)
                    {
                        Logger.Log("Work End (busy)", TraceLevel.Verbose, _bmServiceConfig);
                        return;
                    }

                    IsWorking = started = true;
                }

                ServiceConfig = new ServiceConfig();
                Logger = new Logger(_bmServiceConfig, MethodBase.GetCurrentMethod().DeclaringType);

                //------------------------------------------------------------------
                // Initialiser BM-agent
                //------------------------------------------------------------------
                var bmService = new ServiceBM(_bmServiceConfig);
                IDatabaseAccessFactory dbAccessFactory = new GEDatabaseAccessFactory(_bmServiceConfig);
                IFileSystem fileSystem = new FileSystem();
                BMAgent bmAgent = new BMAgent(bmService, dbAccessFactory, _bmServiceConfig, cancellationToken, fileSystem);

                if(bmAgent.GetSFCQueueitemOverdueJobsCount() > 0)
                {
                    //------------------------------------------------------------------
                    // Check fjernserver
                    //------------------------------------------------------------------
                    if (!bmAgent.IsReadyToWork(out Exception ex))
                    {
                        if (ex == null)
                            throw new Exception("BM er ikke klar til at afvikles");

                        throw ex;
                    }

                    //------------------------------------------------------------------
                    // Afvikling af kø
                    //------------------------------------------------------------------
                    CommandManager commandManager = new BMCommandManager(bmAgent, _bmServiceConfig);
                    QueueManager queueManager = new QueueManager(_bmServiceConfig, commandManager);
                    queueManager.ProcessQueue();
                }

                if(bmAgent.ShouldServiceStop())
                {
                    Stop();
                    return;
                }

                Logger.Log("Work End", TraceLevel.Verbose, _bmServiceConfig);
            }
            catch (Exception ex)
            {
                Logger.Log("Serviceafviklingen fejlede", TraceLevel.Error, _bmServiceConfig, ex);
            }
            finally
            {
                lock (_lock)
                {
                    IsWorking &= !started;
                }
            }
        }

        /// <summary>
        /// This function is only used by topshelf to run the service in command line mode.
        /// </summary>
        public void ServiceStart()
        {
            base.OnStart(null);
        }
        public void ServiceStop()
        {
            OnStop();
        }

        public static HostSettings _settings;
        private ServiceHost _serviceHost;

        /// <summary>
        /// Main BMService Constructor
        /// </summary>
        public BMService(HostSettings settings)
        {
            _settings = settings;

            ServiceConfig = new ServiceConfig();
            Logger = new Logger(_bmServiceConfig, MethodBase.GetCurrentMethod().DeclaringType);

            InitializeComponent();
        }

        /// <summary>
        /// Creates the BM service host with hhtps endpoint and starts it
        /// </summary>
        /// <param name="geDatabaseAccessFactory"></param>
        private void CreateServiceHost(IDatabaseAccessFactory geDatabaseAccessFactory)
        {
            try
            {
                // Check if header username and password have been properly configured
                using (var databaseAccess = geDatabaseAccessFactory.CreateDatabaseAccess())
                {
                  if (databaseAccess.GetWebApiCredentialsFromProgramSetup() == null)
                    throw new GEException("No webapi credentials specified, cannot start service");
                }

                // Start WCF Service
                var serviceBaseAddress = new Uri(_bmServiceConfig.ServiceAddress + ":" + _bmServiceConfig.ServicePort + "/" + "PrireVexAPI");

                // Set certificate secured webservice
                var useCertificate = false;

                _serviceHost = new CustomServiceHost(_bmServiceConfig, typeof(BMWCFService), new[] { serviceBaseAddress });

                // Vi skal bruge et Basic endpoint i stedet for endepunktet defineret via appconfig som kun accepterer basicHttps
                Binding binding = WebserviceHandler.CreateBinding(useCertificate);
                _serviceHost.AddServiceEndpoint(typeof(IBMService), binding, serviceBaseAddress);

                // Indlæs credentials 
                ServiceCredentials serviceCredentials = WebserviceHandler.CreateServiceCredentials(geDatabaseAccessFactory, false, null);      // Operationsmiljø skal ikke også være tilgængeligt via det intranne http endepunkt

                // Add BASIC authentication for accessing serviceend site with WSDL
                _serviceHost.Description.Behaviors.Add(serviceCredentials);

                // Add WSDL site accessed as https://[console-host]:[port]/[service]    For example: GEServiceEndpointConfig4 https://localhost:8731/Design_Time_Addresses/RalmeRix.Logic/LogMessageDataReceiver
                var metadataBehavior = new ServiceMetadataBehavior
                {
                    HttpsGetEnabled = true,
                    HttpGetEnabled = true
                };
                _serviceHost.Description.Behaviors.Add(metadataBehavior);

#if DEBUG
                // Detail error messages sendes ved fejl til eksternt host via webservicen i debug-builds (bruges ved udvikling og fejlfinding)
                _serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
#endif

                //------------------------------------------------------------------
                // Start fælles servicehost
                //------------------------------------------------------------------

                _serviceHost.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        public static void Main(string[] args)
        {
            TopshelfConfiguration.Configure();
        }


        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = _bmServiceConfig.PrirevexServiceName;
        }

        #endregion
    }
}
