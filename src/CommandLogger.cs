/*
 * Records each command's life in the logs_command table. A row is inserted when the command is
 * posted, and its serialized details can be overwritten later. The same row is then updated with
 * the outcome as JSON, together with the result's type name, and reading it back uses that name to
 * rebuild the concrete result object. Each SQL template is filled in once by the constructor. The
 * outcome updates match on command_id, so they change nothing unless the posting insert ran first.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Apparatus;
using NpgsqlCommon;
using Npgsql;
using NpgsqlTypes;
using EvreTo.CommandResults;
using EvreTo.Extensibility;

namespace EvreTo.NpgsqlDbProviders;

public class CommandLogger : ICommandLogger
{
    private ISingleDatabaseAccess _dbAccess;
    /// <summary>
    /// Differs from successQuery only in also setting has_failed; both mark the row finished and
    /// stamp finished_on with the database's now().
    /// </summary>
    private readonly string errorQuery = "update {SCHEMA}{PREFIX}logs_command set finished_execution=true, has_failed=true, finished_on = now(), execution_result = :execution_result, execution_result_type = :execution_result_type where command_id = :command_id";
    private readonly string getExecutionResultQuery = "select execution_result_type, execution_result from {SCHEMA}{PREFIX}logs_command where command_id = :command_id";
    private readonly string pushLogQuery = "insert into {SCHEMA}{PREFIX}logs_command (command_id, command_name, command_details, environment_name) values (:command_id, :command_name, :command_details, :environment_name)";
    private readonly string replaceCommandQuery = "update {SCHEMA}{PREFIX}logs_command set command_details = :command_details where command_id = :command_id";
    private readonly string successQuery = "update {SCHEMA}{PREFIX}logs_command set finished_execution=true, finished_on = now(), execution_result = :execution_result, execution_result_type = :execution_result_type where command_id = :command_id";
    private readonly string nextIdGeneratorQuery = "select {SCHEMA}{PREFIX}next_command_id()";


    /// <summary>
    /// Rewrites each template in place; readonly fields may be assigned here because this is the
    /// constructor, and every later call uses the rewritten text.
    /// </summary>
    public CommandLogger(ISingleDatabaseAccess dbAccess)
    {
        _dbAccess = dbAccess;

        pushLogQuery = _dbAccess.ReplaceSchemaAndPrefix(pushLogQuery);
        successQuery = _dbAccess.ReplaceSchemaAndPrefix(successQuery);
        errorQuery = _dbAccess.ReplaceSchemaAndPrefix(errorQuery);
        getExecutionResultQuery = _dbAccess.ReplaceSchemaAndPrefix(getExecutionResultQuery);
        replaceCommandQuery = _dbAccess.ReplaceSchemaAndPrefix(replaceCommandQuery);
        nextIdGeneratorQuery = _dbAccess.ReplaceSchemaAndPrefix(nextIdGeneratorQuery);
    }

    public async Task ErrorDuringExecutionAsync(long commandId, CommandExecutionErrorResult result)
    {
        await _dbAccess.ExecuteNonQueryAsync(
            errorQuery,
            new NpgsqlParameter("execution_result", NpgsqlDbType.Json) { Value = result?.ToJson() },
            new NpgsqlParameter("execution_result_type", result?.GetType().FullNameWithAssembly()),
            new NpgsqlParameter("command_id", commandId)
        );
    }

    public async Task ExecutedSuccessfullyAsync(long commandId, CommandExecutionResult result)
    {
        await _dbAccess.ExecuteNonQueryAsync(
            successQuery,
            new NpgsqlParameter("execution_result", NpgsqlDbType.Json) { Value = result?.ToJson() },
            new NpgsqlParameter("execution_result_type", result?.GetType().FullNameWithAssembly()),
            new NpgsqlParameter("command_id", commandId)
        );
    }

    public async Task<long> GenerateUniqueIdAsync()
    {
        // The id comes from the database function next_command_id; the value from
        // InstanceIdBasedIdGenerator.GetUniqueId is passed as the second argument to
        // ExecuteScalarAsync.
        return await _dbAccess.ExecuteScalarAsync<long>(nextIdGeneratorQuery, InstanceIdBasedIdGenerator.GetUniqueId());
    }

    /// <summary>
    /// Returns null when no log row exists for the id, or the row holds no result. The stored
    /// type name is resolved first so the JSON is rebuilt as the concrete result type.
    /// </summary>
    public async Task<CommandExecutionResult> GetExecutionResultAsync(long commandId)
    {
        CommandExecutionResult? retVal = null;

        (await _dbAccess.ExecuteReaderAsync(getExecutionResultQuery, new NpgsqlParameter("command_id", commandId))).ForEachRecord(
            (dr) =>
            {
                // A null type name means no result was stored yet, so the row is skipped and
                // retVal stays null; if several rows matched, the last non-null one read wins.
                if (dr.IsDBNull(0))
                {
                    return;
                }
                Type t = Type.GetType(dr.GetString(0));
                retVal = (CommandExecutionResult)t.ObjectFromJson(dr.GetString(1));
            }
        );

        return retVal;
    }

    public async Task NewCommandPostedAsync(CommandBase command)
    {
        // Creates the row that the outcome updates and ReplaceCommandAsync later find by
        // command_id; command_name holds the text returned by FullNameWithAssembly.
        await _dbAccess.ExecuteNonQueryAsync(
            pushLogQuery,
            new NpgsqlParameter("command_id", command.CommandId),
            new NpgsqlParameter("command_name", command.GetType().FullNameWithAssembly()),
            new NpgsqlParameter("command_details", NpgsqlDbType.Json) { Value = command.ToJson() },
            new NpgsqlParameter("environment_name", command.EnvironmentName)
        );
    }

    public async Task ReplaceCommandAsync(CommandBase command)
    {
        // Only command_details changes; the name, environment and any recorded outcome stay as
        // they are.
        await _dbAccess.ExecuteNonQueryAsync(
            replaceCommandQuery,
            new NpgsqlParameter("command_id", command.CommandId),
            new NpgsqlParameter("command_details", NpgsqlDbType.Json) { Value = command.ToJson() }
        );
    }
}
