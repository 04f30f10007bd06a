/*
 * Writes single events to the logs_event table and asks the database for new event ids. Each call
 * runs on its own, without a caller-supplied transaction. Event rows use the same type-name and
 * JSON encoding as stored domain updates.
 */
using System;
using System.Threading.Tasks;

using Npgsql;
using NpgsqlTypes;

using EvreTo.Extensibility;

using NpgsqlCommon;

using Apparatus;

namespace EvreTo.NpgsqlDbProviders
{
	public class EventLogger : IEventLogger
	{
		public EventLogger(ISingleDatabaseAccess dbAccess)
		{
			_dbAccess = dbAccess;
			pushLogQuery = _dbAccess.ReplaceSchemaAndPrefix(pushLogQuery);
			nextIdGeneratorQuery = _dbAccess.ReplaceSchemaAndPrefix(nextIdGeneratorQuery);
		}

		ISingleDatabaseAccess _dbAccess;

		string pushLogQuery = "insert into {SCHEMA}{PREFIX}logs_event (event_id, command_id, ordinal, event_name, event_details, environment_name) values (:event_id, :command_id, :ordinal, :event_name, :event_details, :environment_name)";
		string nextIdGeneratorQuery = "select {SCHEMA}{PREFIX}next_event_id()";

		public async Task<Int64> GenerateUniqueIdAsync()
		{
			// Runs the next_event_id database function and returns its single value as Int64,
			// passing along the value from InstanceIdBasedIdGenerator.GetUniqueId().
			return await _dbAccess.ExecuteScalarAsync<Int64>(nextIdGeneratorQuery, InstanceIdBasedIdGenerator.GetUniqueId());
		}

		/// <summary>
		/// Unlike CommitNewUpdatesAsync, this takes no transaction parameter, so the log row is
		/// written through its own call.
		/// </summary>
		public async Task LogEventAsync(EventBase eventToLog)
		{
			await _dbAccess.ExecuteNonQueryAsync(pushLogQuery,
				new NpgsqlParameter("event_id", eventToLog.EventId),
				new NpgsqlParameter("command_id", eventToLog.CommandId),
				new NpgsqlParameter("ordinal", eventToLog.Ordinal),
				new NpgsqlParameter("event_name", eventToLog.GetType().FullNameWithAssembly()),
				new NpgsqlParameter("event_details", NpgsqlDbType.Jsonb) { Value = eventToLog.ToJson() },
				new NpgsqlParameter("environment_name", eventToLog.EnvironmentName)
			);
		}
	}
}
