/*
 * Runs BMService as a Topshelf-hosted Windows service, routing host start and stop to its
 * ServiceStart and ServiceStop methods and setting startup, account, naming and a description
 * built from app settings.
 */
using System.Configuration;

using Topshelf;

namespace RalmeRix.BMService
{
  internal static class TopshelfConfiguration
  {
    internal static void Configure()
    {
      // HostFactory.Run blocks until the host exits.
      HostFactory.Run(
        configure =>
        {
          configure.Service<BMService>(
            service =>
            {
              service.ConstructUsing(s => new BMService(s));

              service.WhenStarted(s => s.ServiceStart());
              service.WhenStopped(s => s.ServiceStop());
            });

          configure.StartAutomatically();
          configure.RunAsLocalSystem();
          configure.SetInstanceName("Instance_1");
          // A missing ServiceAddress or ServicePort setting comes back null and concatenates as
          // empty text.
          configure.SetDescription("BoM Service is running on " + ConfigurationManager.AppSettings.Get("ServiceAddress") + ":" + ConfigurationManager.AppSettings.Get("ServicePort") + "/PrireVexAPI");
          configure.SetServiceName("BoM");
        });
    }
  }
}
