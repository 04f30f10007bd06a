/*
 * Consumes the commands_pending table. GetFirstPendingCommandAsync loads the row with the lowest
 * command_seq_id and rebuilds the command object from its stored type name and JSON. After
 * execution, the caller records the outcome by copying the command into commands_success or
 * commands_error, along with its result or error as JSON and its original PostedOn. Neither of
 * those methods deletes the pending row, so RemoveCommandFromQueueAsync must also be called.
 * Otherwise the unfiltered pending query returns the same command again.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Apparatus;
using Npgsql;
using NpgsqlCommon;
using NpgsqlTypes;
using EvreTo.CommandResults;
using EvreTo.Extensibility;
using Coordinator;
using static Coordinator.Execution;

namespace EvreTo.NpgsqlDbProviders;

public class CommandQueueSubscriber : ICommandQueueSubscriber
{
    private readonly ISingleDatabaseAccess _dbAccess;
    private readonly string deleteCommandQuery = "delete from {SCHEMA}{PREFIX}commands_pending where command_id=:command_id";
    /// <summary>
    /// The ordering plus limit 1 gives the single pending row with the lowest command_seq_id, or no
    /// row when the table is empty.
    /// </summary>
    private readonly string firstPendingQuery = "select command_name, command_details, command_id from {SCHEMA}{PREFIX}commands_pending order by command_seq_id limit 1";
    private readonly string pushToErrorQuery = "insert into {SCHEMA}{PREFIX}commands_error (command_id, command_name, command_details, error_details, posted_on, environment_name) values(:command_id, :command_name, :command_details, :error_details, :posted_on, :environment_name)";
    private readonly string pushToSuccessQuery = "insert into {SCHEMA}{PREFIX}commands_success (command_id, command_name, command_details, result_details, posted_on, environment_name) values(:command_id, :command_name, :command_details, :result_details, :posted_on, :environment_name)";

    public CommandQueueSubscriber(ISingleDatabaseAccess dbAccess)
    {
        _dbAccess = dbAccess;
        deleteCommandQuery = _dbAccess.ReplaceSchemaAndPrefix(deleteCommandQuery);
        pushToSuccessQuery = _dbAccess.ReplaceSchemaAndPrefix(pushToSuccessQuery);
        pushToErrorQuery = _dbAccess.ReplaceSchemaAndPrefix(pushToErrorQuery);
        firstPendingQuery = _dbAccess.ReplaceSchemaAndPrefix(firstPendingQuery);
    }

    public async Task ErrorDuringExecutionAsync(CommandBase command, CommandExecutionErrorResult error)
    {
        await _dbAccess.ExecuteNonQueryAsync(
            pushToErrorQuery,
            new NpgsqlParameter("command_id", command.CommandId),
            new NpgsqlParameter("command_name", command.GetType().FullNameWithAssembly()),
            new NpgsqlParameter("command_details", NpgsqlDbType.Json) { Value = command.ToJson() },
            new NpgsqlParameter("error_details", NpgsqlDbType.Json) { Value = error.ToJson() },
            new NpgsqlParameter("posted_on", command.PostedOn),
            new NpgsqlParameter("environment_name", command.EnvironmentName)
        );

    }

    public async Task ExecutedSuccessfullyAsync(CommandBase command, CommandExecutionResult result)
    {
        await _dbAccess.ExecuteNonQueryAsync(
            pushToSuccessQuery,
            new NpgsqlParameter("command_id", command.CommandId),
            new NpgsqlParameter("command_name", command.GetType().FullNameWithAssembly()),
            new NpgsqlParameter("command_details", NpgsqlDbType.Json) { Value = command.ToJson() },
            new NpgsqlParameter("result_details", NpgsqlDbType.Json) { Value = result.ToJson() },
            new NpgsqlParameter("posted_on", command.PostedOn),
            new NpgsqlParameter("environment_name", command.EnvironmentName)
        );
    }

    public async Task<CommandBase?> GetFirstPendingCommandAsync()
    {
        CommandBase? retVal = null;

        // The reader is closed in the finally block and then disposed again by the using
        // statement.
        using (IDataReader dr = await _dbAccess.ExecuteReaderAsync(firstPendingQuery))
        {
            try
            {
                // An empty queue skips this block, and the method returns null.
                if (dr.Read())
                {
                    string commandName = dr.GetString(0);
                    string commandDetails = dr.GetString(1);
                    long commandId = dr.GetInt64(2);
                    Logger.Trace("Loading CommandId: {0}, Type: {1}, InstanceId: {2}", commandId, commandName, Execution.InstanceId);
                    // Column 0 holds the type name written by CommandQueue, and Type.GetType
                    // resolves it so the JSON is deserialized as that concrete command type.
                    Type? t = Type.GetType(commandName);
                    retVal = (CommandBase)t.ObjectFromJson(commandDetails);
                    // The id is taken from the command_id column and replaces whatever value
                    // deserialization left in CommandId.
                    retVal.CommandId = commandId;
                }
            }
            catch (Exception e) 
            {
                Logger.Error(e, "Error during loading InstanceId: {0}", InstanceId);
                // Logs with the instance id, then rethrows with the original stack, so a row that
                // cannot be loaded still reaches the caller as an exception.
                throw;
            }
            finally
            {
                dr.CloseSafely();
            }
        }

        return retVal;
    }

    public async Task RemoveCommandFromQueueAsync(long commandId)
    {
        await _dbAccess.ExecuteNonQueryAsync(deleteCommandQuery, new NpgsqlParameter("command_id", commandId));
    }
}
