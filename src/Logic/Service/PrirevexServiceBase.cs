/*
 * Windows service base that calls Work on a timer until stopped, passing a cancellation token that
 * OnStop cancels.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace RalmeRix.Logic.Service
{
    public abstract class PrirevexServiceBase : ServiceBase
    {
        protected CancellationToken _cancellationToken;
        private CancellationTokenSource _cancellationTokenSource;
        private Timer _timer;

        protected abstract IServiceConfig ServiceConfig { get; set; }
        protected abstract Logger Logger { get; set; }
        protected bool IsWorking { get; set; }

        protected abstract void InitWork();
        protected abstract void Work(object o);

        protected override void OnStart(string[] args)
        {
            // A fresh token source per start, so a restart after OnStop gets an uncancelled token.
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            // Før InitWork, så et Stop() fra InitWork også stopper timeren
            var interval = TimeSpan.FromSeconds(ServiceConfig.InitRunIntervalSeconds);
            // The first tick comes after one interval, then one every InitRunIntervalSeconds; the
            // token reaches Work as the timer state.
            _timer = new Timer(Work, _cancellationToken, interval, interval);
            InitWork();
        }

        protected override void OnStop()
        {
            _cancellationTokenSource.Cancel();
            // Disposing the timer does not wait for a Work call in progress; such a call can only
            // notice the stop through the cancelled token.
            _timer.Dispose();
        }
    }
}
