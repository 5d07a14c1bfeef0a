// Stand-in for Topshelf (not served here): what TopshelfConfiguration.cs calls; runs the service until Ctrl+C.
using System;
using System.Threading;
using Topshelf.Runtime;

namespace Topshelf.Runtime
{
    public class HostSettings
    {
        public string ServiceName { get; set; }
        public string InstanceName { get; set; }
        public string Description { get; set; }
        public bool StartAutomatically { get; set; }
        public string Account { get; set; }
    }
}

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// Unlike Topshelf, whose Run reads command-line actions such as install and returns an
        /// exit code, this stub ignores the command line, returns nothing and always runs in the
        /// console.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            host.Run();
        }
    }

    public class HostConfigurator
    {
        private readonly HostSettings _settings = new HostSettings();
        internal Action Run;

        public void Service<T>(Action<ServiceConfigurator<T>> configure)
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            Run = () => service.Run(_settings);
        }

        public void StartAutomatically() => _settings.StartAutomatically = true;
        public void RunAsLocalSystem() => _settings.Account = "LocalSystem";
        public void SetInstanceName(string instanceName) => _settings.InstanceName = instanceName;
        public void SetDescription(string description) => _settings.Description = description;
        public void SetServiceName(string serviceName) => _settings.ServiceName = serviceName;
    }

    public class ServiceConfigurator<T>
    {
        private Func<HostSettings, T> _factory;
        private Action<T> _start;
        private Action<T> _stop;

        public void ConstructUsing(Func<HostSettings, T> factory) => _factory = factory;
        public void WhenStarted(Action<T> start) => _start = start;
        public void WhenStopped(Action<T> stop) => _stop = stop;

        internal void Run(HostSettings settings)
        {
            var service = _factory(settings);
            var stopRequested = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };
            _start(service);
            Console.WriteLine(settings.Description + " (Ctrl+C stops it)");
            stopRequested.Wait();
            _stop(service);
        }
    }
}
