/*
 * Persists and reads back the event-sourced state of domain objects in PostgreSQL: update messages
 * per domain instance, and unique-value constraints per environment. The constructor resolves the
 * schema and prefix placeholders in all four SQL templates once, so later calls reuse the finished
 * text. Writes go through CommitActionsInSingleTransactionAsync, which hands one open transaction
 * to caller-supplied actions such as CommitNewUpdatesAsync and CommitNewUniqueConstraintsAsync and
 * commits only after all of them finish. Reads run outside that transaction and rebuild objects
 * from the stored type name and JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading.Tasks;

using Npgsql;
using NpgsqlTypes;

using EvreTo.Extensibility;

using NpgsqlCommon;

using Apparatus;

namespace EvreTo.NpgsqlDbProviders
{
	public class DomainStorage : IDomainStorage
	{
		/// <summary>
		/// Each template field is overwritten here with its resolved text, so a template added
		/// later must be passed through ReplaceSchemaAndPrefix the same way, or its literal
		/// {SCHEMA}{PREFIX} text is sent to the database.
		/// </summary>
		public DomainStorage(ISingleDatabaseAccess dbAccess)
		{
			_dbAccess = dbAccess;
			getUpdatesQuery = _dbAccess.ReplaceSchemaAndPrefix(getUpdatesQuery);
			pushUpdateQuery = _dbAccess.ReplaceSchemaAndPrefix(pushUpdateQuery);
			getConstraintQuery = _dbAccess.ReplaceSchemaAndPrefix(getConstraintQuery);
			pushUniqueConstraintQuery = _dbAccess.ReplaceSchemaAndPrefix(pushUniqueConstraintQuery);
		}

		ISingleDatabaseAccess _dbAccess;

		string getUpdatesQuery = "select event_name, event_details from {SCHEMA}{PREFIX}domain_update_messages where domain_id=:domain_id and domain_name=:domain_name and context_key=:context_key order by domain_update_ordinal asc";
		string getConstraintQuery = "select command_id, domain_id, domain_name, context_key, environment_name, unique_value from {SCHEMA}{PREFIX}domain_unique_constraints where environment_name=:environment_name and unique_value=:unique_value";
		string pushUpdateQuery = @"insert into {SCHEMA}{PREFIX}domain_update_messages 
					(event_id, command_id, ordinal, event_name, event_details, domain_id, domain_name, context_key, domain_update_ordinal, previous_event_id, environment_name)
				values (:event_id, :command_id, :ordinal, :event_name, :event_details, :domain_id, :domain_name, :context_key, :domain_update_ordinal, :previous_event_id, :environment_name)";
		string pushUniqueConstraintQuery = @"insert into {SCHEMA}{PREFIX}domain_unique_constraints 
					(command_id, domain_id, domain_name, context_key, environment_name, unique_value)
				values (:command_id, :domain_id, :domain_name, :context_key, :environment_name, :unique_value)";

		/// <summary>
		/// Actions run one at a time in the given order, and each receives the same transaction as
		/// IDisposable. If any action throws, Commit is never reached, so none of the work is
		/// committed. With no actions, an empty transaction is committed.
		/// </summary>
		public async Task CommitActionsInSingleTransactionAsync(params Func<IDisposable, Task>[] actions)
		{
			using (var npgsqlConnection = _dbAccess.GetConnection())
			{
				npgsqlConnection.Open();
				using (var trans = _dbAccess.GetTransaction(npgsqlConnection))
				{
					foreach (var action in actions)
					{
						await action(trans);
					}
					trans.Commit();
				}
			}
		}

		/// <summary>
		/// The caller's transaction must be an NpgsqlTransaction or the cast throws. One insert
		/// runs per constraint, awaited in sequence, and an empty sequence writes nothing.
		/// </summary>
		public async Task CommitNewUniqueConstraintsAsync(IDisposable transaction, IEnumerable<UniqueConstraint> constraints)
		{
			NpgsqlTransaction trans = (NpgsqlTransaction)transaction;
			foreach (var constraint in constraints)
			{
				await _dbAccess.ExecuteNonQueryAsync(trans, pushUniqueConstraintQuery,
					new NpgsqlParameter("command_id", constraint.CommandId),
					new NpgsqlParameter("domain_id", constraint.DomainId),
					new NpgsqlParameter("domain_name", constraint.DomainName),
					new NpgsqlParameter("context_key", constraint.ContextKey),
					new NpgsqlParameter("environment_name", constraint.EnvironmentName),
					new NpgsqlParameter("unique_value", constraint.UniqueValue));
			}
		}

		public async Task CommitNewUpdatesAsync(IDisposable transaction, IEnumerable<UpdateMessage> updates)
		{
			NpgsqlTransaction trans = (NpgsqlTransaction)transaction;
			foreach (var update in updates)
			{
				await _dbAccess.ExecuteNonQueryAsync(trans, pushUpdateQuery,
					new NpgsqlParameter("event_id", update.EventId),
					new NpgsqlParameter("command_id", update.CommandId),
					new NpgsqlParameter("ordinal", update.Ordinal),
					new NpgsqlParameter("event_name", update.GetType().FullNameWithAssembly()),
					new NpgsqlParameter("event_details", NpgsqlDbType.Jsonb) { Value = update.ToJson() },
					new NpgsqlParameter("domain_id", update.DomainId),
					new NpgsqlParameter("domain_name", update.DomainName),
					new NpgsqlParameter("context_key", update.ContextKey),
					new NpgsqlParameter("domain_update_ordinal", update.DomainUpdateOrdinal),
					new NpgsqlParameter("previous_event_id", update.PreviousEventId),
					new NpgsqlParameter("environment_name", update.EnvironmentName)
				);
			}
		}

		public async Task<List<UpdateMessage>> GetUpdatesForDomainAsync(string domainName, Int64 domainId, string contextKey)
		{
			var reader = await _dbAccess.ExecuteReaderAsync(getUpdatesQuery,
				new NpgsqlParameter("domain_id", domainId),
				new NpgsqlParameter("domain_name", domainName),
				new NpgsqlParameter("context_key", contextKey));
			// Rows arrive ordered by domain_update_ordinal ascending, so the list follows the
			// order the updates were numbered in. No matching rows gives an empty list.
			var messages = new List<UpdateMessage>();
			try
			{
				while (reader.Read())
				{
					// Column 0 holds the type name written by CommitNewUpdatesAsync, and column 1
					// holds the JSON it serialized.
					Type eventType = Type.GetType(reader.GetString(0));
					messages.Add((UpdateMessage)eventType.ObjectFromJson(reader.GetString(1)));
				}
			}
			finally
			{
				// Runs even when a row fails to deserialize, so the reader is always released.
				reader.CloseSafely();
			}
			return messages;
		}

		/// <summary>
		/// Returns null when no row matches. If several rows match, each one replaces the previous,
		/// so the last row read is returned.
		/// </summary>
		public async Task<UniqueConstraint> GetUniqueConstraintAsync(String environmentName, String uniqueValue)
		{
			var reader = await _dbAccess.ExecuteReaderAsync(getConstraintQuery,
				new NpgsqlParameter("environment_name", environmentName),
				new NpgsqlParameter("unique_value", uniqueValue));
			UniqueConstraint constraint = null;
			try
			{
				while (reader.Read())
				{
					constraint = new UniqueConstraint();
					constraint.CommandId = reader.GetInt64(0);
					// Domain id, name and context key may be NULL, and those properties are then
					// left at their defaults. The other three columns are read unconditionally.
					if (false == reader.IsDBNull(1))
					{
						constraint.DomainId = reader.GetInt64(1);
					}
					if (false == reader.IsDBNull(2))
					{
						constraint.DomainName = reader.GetString(2);
					}
					if (false == reader.IsDBNull(3))
					{
						constraint.ContextKey = reader.GetString(3);
					}
					constraint.EnvironmentName = reader.GetString(4);
					constraint.UniqueValue = reader.GetString(5);
				}
			}
			finally
			{
				reader.CloseSafely();
			}
			return constraint;
		}
	}
}
