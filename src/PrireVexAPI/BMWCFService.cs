/*
 * Web API that asks for a BM job to run soon. RunJob does not run the job itself; it sets the
 * queue item's run time to now, so the next queue pass picks it up.
 */
using System;
using System.ServiceModel;
using RalmeRix.DataAccess;
using RalmeRix.Logic.Service;

namespace RalmeRix.PrireVexAPI
{
    [ServiceContract]
    public interface IBMService
    {
        [OperationContract]
        bool RunJob(string command);
    }

    public class BMWCFService : IBMService
    {
        public bool RunJob(string command)
        {
            // Works only under CustomServiceHost; any other host fails this cast.
            var serviceConfig = ((CustomServiceHost)OperationContext.Current.Host).ServiceConfig;
            // Gives false when no queue item has that command, as for an unknown job name.
            using (var databaseAccess = new GEDatabaseAccessFactory(serviceConfig).CreateDatabaseAccess())
                return databaseAccess.SetQueueItemRunTimeToNow(serviceConfig.QueueServerId, command);
        }
    }

    public class CustomServiceHost : ServiceHost
    {
        public CustomServiceHost(IServiceConfig serviceConfig, Type serviceType, params Uri[] baseAddresses) : base(serviceType, baseAddresses)
        {
            ServiceConfig = serviceConfig;
        }

        public IServiceConfig ServiceConfig { get; }
    }
}
