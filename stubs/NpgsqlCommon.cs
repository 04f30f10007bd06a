// Stand-in for the maker's NpgsqlCommon library, which can't be had here: access to one
// PostgreSQL database over Npgsql, under a schema and a table prefix, as src/ calls it.
using System;
using System.Data;
using System.Threading.Tasks;
using Npgsql;

namespace NpgsqlCommon
{
    public interface ISingleDatabaseAccess
    {
        string ReplaceSchemaAndPrefix(string sql);
        Task<int> ExecuteNonQueryAsync(string sql, params NpgsqlParameter[] parameters);
        Task<int> ExecuteNonQueryAsync(NpgsqlTransaction transaction, string sql, params NpgsqlParameter[] parameters);
        Task<T> ExecuteScalarAsync<T>(string sql, T defaultValue, params NpgsqlParameter[] parameters);
        Task<IDataReader> ExecuteReaderAsync(string sql, params NpgsqlParameter[] parameters);
        NpgsqlConnection GetConnection();
        NpgsqlTransaction GetTransaction(NpgsqlConnection connection);
    }

    public class NpgsqlDataAccess : ISingleDatabaseAccess
    {
        private readonly string connectionString;
        private readonly string schema;
        private readonly string prefix;

        public NpgsqlDataAccess(string connectionString, string schema, string prefix)
        {
            this.connectionString = connectionString;
            this.schema = schema;
            this.prefix = prefix;
        }

        /// <summary>
        /// {SCHEMA} becomes "schema." (nothing without a schema) and {PREFIX} the prefix; other
        /// placeholders stay.
        /// </summary>
        public string ReplaceSchemaAndPrefix(string sql)
        {
            return sql.Replace("{SCHEMA}", string.IsNullOrEmpty(schema) ? "" : schema + ".").Replace("{PREFIX}", prefix);
        }

        /// <summary>
        /// Returns the number of rows affected.
        /// </summary>
        public async Task<int> ExecuteNonQueryAsync(string sql, params NpgsqlParameter[] parameters)
        {
            using (var connection = await OpenAsync())
            {
                return await CreateCommand(connection, null, sql, parameters).ExecuteNonQueryAsync();
            }
        }

        public async Task<int> ExecuteNonQueryAsync(NpgsqlTransaction transaction, string sql, params NpgsqlParameter[] parameters)
        {
            return await CreateCommand(transaction.Connection, transaction, sql, parameters).ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Gives defaultValue when there is no row or a NULL, else the value converted to T.
        /// </summary>
        public async Task<T> ExecuteScalarAsync<T>(string sql, T defaultValue, params NpgsqlParameter[] parameters)
        {
            using (var connection = await OpenAsync())
            {
                object value = await CreateCommand(connection, null, sql, parameters).ExecuteScalarAsync();
                return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
            }
        }

        /// <summary>
        /// The connection closes with the reader.
        /// </summary>
        public async Task<IDataReader> ExecuteReaderAsync(string sql, params NpgsqlParameter[] parameters)
        {
            var connection = await OpenAsync();
            try
            {
                return await CreateCommand(connection, null, sql, parameters).ExecuteReaderAsync(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The connection is not opened.
        /// </summary>
        public NpgsqlConnection GetConnection()
        {
            return new NpgsqlConnection(connectionString);
        }

        public NpgsqlTransaction GetTransaction(NpgsqlConnection connection)
        {
            return connection.BeginTransaction();
        }

        private async Task<NpgsqlConnection> OpenAsync()
        {
            var connection = GetConnection();
            await connection.OpenAsync();
            return connection;
        }

        /// <summary>
        /// A parameter whose Value is null is sent as DBNull.Value, since Npgsql refuses null.
        /// </summary>
        private static NpgsqlCommand CreateCommand(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, NpgsqlParameter[] parameters)
        {
            var command = new NpgsqlCommand(sql, connection, transaction);
            foreach (var parameter in parameters)
            {
                parameter.Value ??= DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }

    /// <summary>
    /// The settings every setup class takes: the connection string's name, and the schema and
    /// table prefix its queries run under.
    /// </summary>
    public class SingleDatabaseAccessSetup
    {
        public string ConnectionName { get; set; }
        public string Schema { get; set; }
        public string Prefix { get; set; }
    }
}
