/*
 * Integration tests that start the service against a local PostgreSQL database and call its web
 * API on localhost. They check the startup conditions, the job trigger and one queue pass.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Npgsql;
using RalmeRix.PrireVexAPI;
using Xunit;

namespace RalmeRix.BMService.Tests
{
    public class BMServiceTests
    {
        private class TestService : BMService
        {
            public TestService() : base(null)
            {
            }

            /// <summary>
            /// True once the service's token is cancelled, which happens when it stops.
            /// </summary>
            public bool Stopped => _cancellationToken.IsCancellationRequested;

            /// <summary>
            /// Runs the real Work once with a fresh, uncancelled token, bypassing the override
            /// below.
            /// </summary>
            public void RunWork() => base.Work(new CancellationTokenSource().Token);

            // Testene kalder selv Work
            protected override void Work(object o) => Console.WriteLine("Timerrunde sprunget over");
        }

        [Fact]
        public void Start_StopsOnWrongDatabaseVersion_OpensApiOnlyWithCredentials()
        {
            // The version is put back before the assertion, so a failing assert does not leave the
            // wrong version for later steps and tests.
            Sql("UPDATE program_setup SET value = '0.0.1' WHERE name = 'DatabaseVersion'");
            var wrongVersion = new TestService();
            wrongVersion.ServiceStart();
            Sql("UPDATE program_setup SET value = '13.3.0' WHERE name = 'DatabaseVersion'");
            Assert.True(wrongVersion.Stopped);

            // The test expects that without WebApiPassword no endpoint is opened; the row is
            // restored before the call.
            Sql("DELETE FROM program_setup WHERE name = 'WebApiPassword'");
            new TestService().ServiceStart();
            Sql("INSERT INTO program_setup (name, value) VALUES ('WebApiPassword', 'bmapi-kode')");
            Assert.Throws<EndpointNotFoundException>(() => RunJob("MessageRetrieve", "bmapi-kode"));

            // Egen tråd: Monos ServiceHost.Open efterlader en transaktion på tråden
            var service = new TestService();
            var starter = new Thread(service.ServiceStart);
            starter.Start();
            starter.Join();
            // True because InitWork created a MessageRetrieve item for this queue; NoSuchJob has
            // no item, so it gives false.
            Assert.True(RunJob("MessageRetrieve", "bmapi-kode"));
            Assert.False(RunJob("NoSuchJob", "bmapi-kode"));
            Assert.Contains("401", Assert.Throws<WebException>(() => RunJob("MessageRetrieve", "forkert")).Message);
            service.ServiceStop();
        }

        [Fact]
        public void Work_RunsAndLogsOverdueJobs()
        {
            // One minute before now, cut to whole minutes: 10:17:42 gives 10:16:00. The value is
            // overdue and has no fractional seconds, so it comes back from PostgreSQL unchanged
            // for the equality check below.
            var runTime = DateTime.Today.AddMinutes((int)DateTime.Now.TimeOfDay.TotalMinutes - 1);
            // The queue holds a repeating 45-minute job, a one-shot unknown command that must
            // fail, and a one-shot cleanup; the log rows are 31 and 29 days old.
            Sql("DELETE FROM queue_item; DELETE FROM queue_log; INSERT INTO queue_item (server_id, command, run_time, interval_minutes) VALUES ('BOM', 'MessageRetrieve', @p0, 45), ('BOM', 'NoSuchJob', @p0, NULL), ('BOM', 'CleanUpQueueLog', @p0, NULL);" +
                "INSERT INTO queue_log (server_id, service_id, command, log_time, succeeded) VALUES ('T', 'T', 'Old', @p1, true), ('T', 'T', 'New', @p2, true)", runTime, DateTime.Now.AddDays(-31), DateTime.Now.AddDays(-29));

            new TestService().RunWork();

            var file = ((string)Sql("SELECT message FROM queue_log WHERE command = 'MessageRetrieve' AND succeeded")).Replace("BM-data gemt i ", "");
            Assert.StartsWith("<Beskeder", File.ReadAllText(file));
            // Since runTime was a minute ago, a single 45-minute step already lies in the future.
            Assert.Equal(runTime.AddMinutes(45), Sql("SELECT run_time FROM queue_item WHERE command = 'MessageRetrieve'"));
            Assert.Equal(false, Sql("SELECT succeeded FROM queue_log WHERE command = 'NoSuchJob'"));
            Assert.Equal(0L, Sql("SELECT count(*) FROM queue_item WHERE command = 'NoSuchJob'"));
            // With whole-day retention this passes only for 30 or 31 days, since the rows were
            // stamped just before the job took its own current time.
            Assert.Equal("New", Sql("SELECT string_agg(command, ',') FROM queue_log WHERE server_id = 'T'"));
        }

        private static bool RunJob(string command, string password)
        {
            // Plain HTTP with Basic credentials, matching the service's non-certificate setup; the
            // user name is fixed and only the password varies.
            var factory = new ChannelFactory<IBMService>(WebserviceHandler.CreateBinding(false), "http://localhost:8731/PrireVexAPI");
            factory.Credentials.UserName.UserName = "bmapi";
            factory.Credentials.UserName.Password = password;
            return factory.CreateChannel().RunJob(command);
        }

        private static object Sql(string sql, params object[] values)
        {
            // Each call opens its own connection, so test SQL takes effect independently of the
            // service's connections; ExecuteScalar gives the first column of the first row.
            using (var connection = new NpgsqlConnection("Host=localhost;Database=bmservice;Username=bmservice;Password=bmservice"))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                for (var i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                return command.ExecuteScalar();
            }
        }
    }
}
