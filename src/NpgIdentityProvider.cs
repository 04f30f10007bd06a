/*
 * Hands out ids from Postgres sequences named by a fixed base plus the domain type, calling
 * nextval once per request.
 */
using Npgsql;
using NpgsqlCommon;
using System.Threading.Tasks;

namespace EvreTo.NpgsqlDbProviders
{
    public class NpgIdentityProvider
    {
        private readonly string sequenceQuery;
        private ISingleDatabaseAccess _dbAccess;

        public NpgIdentityProvider(ISingleDatabaseAccess dbAccess, string sequenceName)
        {
            _dbAccess = dbAccess;
            sequenceQuery = _dbAccess.ReplaceSchemaAndPrefix("select nextval('{SCHEMA}{PREFIX}"+ sequenceName + "{N}')");
        }

        public async Task<long> GenerateDomainIdAsync(string domainType)
        {
            // Single quotes in the domain type are doubled so it stays inside the SQL string
            // literal; a null type removes {N}, leaving only the base sequence name.
            return await this._dbAccess.ExecuteScalarAsync<long>(this.sequenceQuery.Replace("{N}", domainType?.Replace("'", "''")), 1);
        }
    }
}
