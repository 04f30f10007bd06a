/*
 * Adds a command to the commands_pending table as JSON, with its id, type name and environment,
 * and then notifies listeners through the CommandQueued event.
 */
using System;
using System.Threading.Tasks;
using Apparatus;
using Npgsql;
using NpgsqlCommon;
using NpgsqlTypes;
using EvreTo.Extensibility;

namespace EvreTo.NpgsqlDbProviders;

public class CommandQueue : ICommandQueue
{
    public event Action CommandQueued;

    private ISingleDatabaseAccess _dbAccess;
    private readonly string pushQuery = "insert into {SCHEMA}{PREFIX}commands_pending (command_id, command_name, command_details, environment_name) values(:command_id, :command_name, :command_details, :environment_name)";

    public CommandQueue(ISingleDatabaseAccess dbAccess)
    {
        _dbAccess = dbAccess;
        pushQuery = _dbAccess.ReplaceSchemaAndPrefix(pushQuery);
    }

    public async Task QueueAsync(CommandBase command)
    {
        await _dbAccess.ExecuteNonQueryAsync(
            pushQuery,
            new NpgsqlParameter("command_id", command.CommandId),
            new NpgsqlParameter("command_name", command.GetType().FullNameWithAssembly()),
            new NpgsqlParameter("command_details", NpgsqlDbType.Json) { Value = command.ToJson() },
            new NpgsqlParameter("environment_name", command.EnvironmentName)
        );

        // Raised only after the insert completes; if the insert throws, listeners are not
        // notified.
        OnCommandQueued();
    }

    /// <summary>
    /// Virtual so a derived queue can change or extend the notification; the null-conditional call
    /// makes it a no-op when nobody has subscribed.
    /// </summary>
    protected virtual void OnCommandQueued()
    {
        CommandQueued?.Invoke();
    }
}
