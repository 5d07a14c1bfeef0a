/*
 * Gives the service its PostgreSQL access: settings from the program_setup name/value table, and
 * the job queue in queue_item and queue_log. Each GEDatabaseAccess owns one connection. It is
 * opened on first use and shared by every call on that instance until Dispose, and the callers
 * shown create one per unit of work inside a using block. Every query goes through Command, which
 * binds its arguments by position as @p0, @p1 and so on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net;
using Npgsql;
using RalmeRix.Logic.BM;
using RalmeRix.Logic.Service;

namespace RalmeRix.DataAccess
{
    public interface IDatabaseAccessFactory
    {
        IDatabaseAccess CreateDatabaseAccess();
    }

    public interface IDatabaseAccess : IDisposable
    {
        bool IsConnected(out Exception exception);
        string GetDatabaseVersion();
        BMConfigurationRepository GetBMConfiguration();
        ServiceConfig GetLoggingConfiguration();
        Dictionary<string, string> GetRMQSettings();
        NetworkCredential GetWebApiCredentialsFromProgramSetup();
        void AddQueueItemIfMissing(string serverId, string command, DateTime runTime, int intervalMinutes);
        DataTable GetOverdueQueueItems(string serverId);
        void UpdateQueueItemRunTime(int id, DateTime runTime);
        void DeleteQueueItem(int id);
        bool SetQueueItemRunTimeToNow(string serverId, string command);
        void AddQueueLog(string serverId, string serviceId, string command, bool succeeded, string text);
        int DeleteQueueLogOlderThan(DateTime logTime);
    }

    public class GEDatabaseAccessFactory : IDatabaseAccessFactory
    {
        private readonly IServiceConfig _serviceConfig;

        public GEDatabaseAccessFactory(IServiceConfig serviceConfig)
        {
            _serviceConfig = serviceConfig;
        }

        /// <summary>
        /// Each call returns a new instance with its own connection, which the caller must dispose.
        /// </summary>
        public IDatabaseAccess CreateDatabaseAccess() => new GEDatabaseAccess(_serviceConfig);
    }

    public class GEDatabaseAccess : IDatabaseAccess
    {
        private readonly NpgsqlConnection _connection;

        public GEDatabaseAccess(IServiceConfig serviceConfig)
        {
            // CommandTimeout is in seconds; a null DBCommandTimeout falls back to 30.
            _connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = serviceConfig.DBServerName,
                Database = serviceConfig.DBDatabaseName,
                Username = serviceConfig.DBUserId,
                Password = serviceConfig.DBPassword,
                CommandTimeout = serviceConfig.DBCommandTimeout ?? 30,
            }.ConnectionString);
        }

        /// <summary>
        /// Reports failure through the out parameter instead of throwing; on success the connection
        /// stays open for later calls.
        /// </summary>
        public bool IsConnected(out Exception exception)
        {
            exception = null;
            try
            {
                Open();
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return exception == null;
        }

        public string GetDatabaseVersion() => ReadProgramSetup().TryGetValue("DatabaseVersion", out var version) ? version : null;

        public BMConfigurationRepository GetBMConfiguration() => ReadProgramSetup<BMConfigurationRepository>();

        public ServiceConfig GetLoggingConfiguration() => ReadProgramSetup<ServiceConfig>();

        /// <summary>
        /// The prefix match is case-sensitive, so rows named rmq... are left out, and the keys keep
        /// their Rmq prefix.
        /// </summary>
        public Dictionary<string, string> GetRMQSettings() => ReadProgramSetup().Where(s => s.Key.StartsWith("Rmq")).ToDictionary(s => s.Key, s => s.Value);

        public NetworkCredential GetWebApiCredentialsFromProgramSetup()
        {
            var settings = ReadProgramSetup();
            // Needs both the WebApiUser and the WebApiPassword row; if either is missing the
            // result is null, and WebApiCredentialsValidator then rejects every login.
            return settings.TryGetValue("WebApiUser", out var user) && settings.TryGetValue("WebApiPassword", out var password) ? new NetworkCredential(user, password) : null;
        }

        /// <summary>
        /// ON CONFLICT DO NOTHING silently skips a row that would break a unique constraint of
        /// queue_item, so what counts as already present depends on that table's constraints.
        /// </summary>
        public void AddQueueItemIfMissing(string serverId, string command, DateTime runTime, int intervalMinutes) =>
            Execute("INSERT INTO queue_item (server_id, command, run_time, interval_minutes) VALUES (@p0, @p1, @p2, @p3) ON CONFLICT DO NOTHING", serverId, command, runTime, intervalMinutes);

        public DataTable GetOverdueQueueItems(string serverId)
        {
            var items = new DataTable();
            // Overdue means run_time at or before the application's local clock; rows come oldest
            // first, so the longest-waiting job runs first.
            using (var reader = Command("SELECT id, command, run_time, interval_minutes FROM queue_item WHERE server_id = @p0 AND run_time <= @p1 ORDER BY run_time", serverId, DateTime.Now).ExecuteReader())
                items.Load(reader);
            return items;
        }

        public void UpdateQueueItemRunTime(int id, DateTime runTime) => Execute("UPDATE queue_item SET run_time = @p1 WHERE id = @p0", id, runTime);

        public void DeleteQueueItem(int id) => Execute("DELETE FROM queue_item WHERE id = @p0", id);

        /// <summary>
        /// True when at least one row matched; an unknown command or server id changes nothing and
        /// gives false.
        /// </summary>
        public bool SetQueueItemRunTimeToNow(string serverId, string command) =>
            Execute("UPDATE queue_item SET run_time = @p2 WHERE server_id = @p0 AND command = @p1", serverId, command, DateTime.Now) > 0;

        public void AddQueueLog(string serverId, string serviceId, string command, bool succeeded, string text) =>
            Execute("INSERT INTO queue_log (server_id, service_id, command, log_time, succeeded, message) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", serverId, serviceId, command, DateTime.Now, succeeded, text);

        public int DeleteQueueLogOlderThan(DateTime logTime) => Execute("DELETE FROM queue_log WHERE log_time < @p0", logTime);

        public void Dispose() => _connection.Dispose();

        private void Open()
        {
            if (_connection.State != ConnectionState.Open)
                _connection.Open();
        }

        private NpgsqlCommand Command(string sql, params object[] values)
        {
            Open();
            var command = new NpgsqlCommand(sql, _connection);
            for (var i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("p" + i, values[i]);
            return command;
        }

        private int Execute(string sql, params object[] values) => Command(sql, values).ExecuteNonQuery();

        /// <summary>
        /// Loads the whole program_setup table as name to value. A repeated name keeps the last row
        /// read, and both columns are read with GetString, so a NULL value throws.
        /// </summary>
        private Dictionary<string, string> ReadProgramSetup()
        {
            var settings = new Dictionary<string, string>();
            using (var reader = Command("SELECT name, value FROM program_setup").ExecuteReader())
            {
                while (reader.Read())
                    settings[reader.GetString(0)] = reader.GetString(1);
            }
            return settings;
        }

        /// <summary>
        /// Fills a new T by matching public property names, base-class ones included, exactly to
        /// program_setup names. Each text value is converted with the property type's converter
        /// under the invariant culture: '02:00:00' becomes a two-hour TimeSpan and 'Warning' the
        /// TraceLevel value. Properties with no row keep their default, and an unparsable value
        /// throws.
        /// </summary>
        private T ReadProgramSetup<T>() where T : new()
        {
            var settings = ReadProgramSetup();
            var result = new T();
            foreach (var property in typeof(T).GetProperties().Where(p => settings.ContainsKey(p.Name)))
                property.SetValue(result, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(settings[property.Name]));
            return result;
        }
    }
}
