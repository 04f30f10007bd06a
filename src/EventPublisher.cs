/*
 * Records an event as published by inserting one row into published_events, using the same
 * columns, type-name encoding and JSON encoding as the event log. The query placeholders are
 * resolved once in the constructor.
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
	public class EventPublisher : IEventPublisher
	{
		public EventPublisher(ISingleDatabaseAccess dbAccess)
		{
			_dbAccess = dbAccess;
			pushEventQuery = _dbAccess.ReplaceSchemaAndPrefix(pushEventQuery);
		}

		ISingleDatabaseAccess _dbAccess;

		string pushEventQuery = "insert into {SCHEMA}{PREFIX}published_events (event_id, command_id, ordinal, event_name, event_details, environment_name) values (:event_id, :command_id, :ordinal, :event_name, :event_details, :environment_name)";

		/// <summary>
		/// No transaction is passed, so this insert is not part of any
		/// CommitActionsInSingleTransactionAsync batch.
		/// </summary>
		public async Task PublishEventAsync(EventBase eventToPublish)
		{
			await _dbAccess.ExecuteNonQueryAsync(pushEventQuery,
				new NpgsqlParameter("event_id", eventToPublish.EventId),
				new NpgsqlParameter("command_id", eventToPublish.CommandId),
				new NpgsqlParameter("ordinal", eventToPublish.Ordinal),
				new NpgsqlParameter("event_name", eventToPublish.GetType().FullNameWithAssembly()),
				new NpgsqlParameter("event_details", NpgsqlDbType.Jsonb) { Value = eventToPublish.ToJson() },
				new NpgsqlParameter("environment_name", eventToPublish.EnvironmentName)
			);
		}
	}
}
