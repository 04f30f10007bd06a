/*
 * Extends the Postgres command queue with a check of whether a command id still has a row in
 * commands_pending, letting callers tell whether a queued command is still waiting.
 */
using Npgsql;
using NpgsqlCommon;
using EvreTo.Extensibility;
using System.Threading.Tasks;

namespace EvreTo.NpgsqlDbProviders
{
    public class WaitableCommandQueue : CommandQueue, IWaitableCommandQueue
    {
        private ISingleDatabaseAccess _dbAccess;
        private readonly string isCommandPendingQuery = "select command_id from {SCHEMA}{PREFIX}commands_pending where command_id=:command_id";

        public WaitableCommandQueue(ISingleDatabaseAccess dbAccess) : base(dbAccess)
        {
            _dbAccess = dbAccess;
            isCommandPendingQuery = _dbAccess.ReplaceSchemaAndPrefix(isCommandPendingQuery);
        }

        public async Task<bool> IsCommandPendingAsync(long commandId)
        {
            using (var pending = await this._dbAccess.ExecuteReaderAsync(this.isCommandPendingQuery, new NpgsqlParameter("command_id", commandId)))
            {
                // Read returns true only when a row exists, and the using block closes the reader
                // either way.
                return pending.Read();
            }
        }
    }
}
