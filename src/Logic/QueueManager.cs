/*
 * Works through this server's queue. Each overdue item goes to a CommandManager and its outcome is
 * logged; the item is then deleted if it is one-shot, or moved to its next run time.
 */
using System;
using System.Data;
using RalmeRix.DataAccess;
using RalmeRix.Logic.Service;

namespace RalmeRix.Logic
{
    public abstract class CommandManager
    {
        public abstract string ExecuteCommand(string command);
    }

    public class QueueManager
    {
        private readonly IServiceConfig _serviceConfig;
        private readonly CommandManager _commandManager;

        public QueueManager(IServiceConfig serviceConfig, CommandManager commandManager)
        {
            _serviceConfig = serviceConfig;
            _commandManager = commandManager;
        }

        public void ProcessQueue()
        {
            using (var databaseAccess = new GEDatabaseAccessFactory(_serviceConfig).CreateDatabaseAccess())
            {
                foreach (DataRow item in databaseAccess.GetOverdueQueueItems(_serviceConfig.QueueServerId).Rows)
                {
                    var command = (string)item["command"];
                    var succeeded = true;
                    string text;
                    try
                    {
                        // A failing command still gets a log row, with the exception message as
                        // its text, and does not stop the items after it.
                        text = _commandManager.ExecuteCommand(command);
                    }
                    catch (Exception ex)
                    {
                        text = ex.Message;
                        succeeded = false;
                    }
                    databaseAccess.AddQueueLog(_serviceConfig.ServerId, _serviceConfig.ServiceId, command, succeeded, text);

                    // A NULL interval arrives as DBNull, not int, and marks a one-shot item; that
                    // item is removed after its single run whether it succeeded or not.
                    if (!(item["interval_minutes"] is int interval))
                    {
                        databaseAccess.DeleteQueueItem((int)item["id"]);
                        continue;
                    }
                    var runTime = (DateTime)item["run_time"];
                    // Steps forward until the run time is in the future, skipping missed slots.
                    // For example, run_time 10:00 with interval 45 at 11:20 gives 10:45, then
                    // 11:30. The loop ends only for a positive interval.
                    while (runTime <= DateTime.Now)
                        runTime = runTime.AddMinutes(interval);
                    databaseAccess.UpdateQueueItemRunTime((int)item["id"], runTime);
                }
            }
        }
    }
}
