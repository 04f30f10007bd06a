using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Apparatus;
using Coordinator;
using EvreTo.Bootstrap;
using NpgsqlCommon;
using Xunit;

namespace EvreTo.NpgsqlDbProviders.Tests
{
    /// <summary>
    /// Tables of a test's own: src/Schema.sql applied under a fresh prefix, and under a schema when
    /// one is given, in the database that ConnectionStrings__evreto names.
    /// </summary>
    public class TestDatabase
    {
        public const string ConnectionName = "evreto";

        /// <summary>
        /// ApplicationEnding stops every poller in the process, so the tests that start or stop
        /// pollers run one after another.
        /// </summary>
        public const string PollerCollection = "pollers";

        private TestDatabase(string schema, string prefix)
        {
            Schema = schema;
            Prefix = prefix ?? "t" + Guid.NewGuid().ToString("N").Substring(0, 12) + "_";
            Access = new NpgsqlDataAccess(ConfigurationManager.GetConnectionString(ConnectionName), Schema, Prefix);
        }

        public string Schema { get; }
        public string Prefix { get; }
        public NpgsqlDataAccess Access { get; }

        public static async Task<TestDatabase> CreateAsync(string schema = null, string prefix = null)
        {
            var database = new TestDatabase(schema, prefix);
            if (schema != null)
            {
                await database.Access.ExecuteNonQueryAsync("create schema if not exists " + schema);
            }
            await database.Access.ExecuteNonQueryAsync(database.Access.ReplaceSchemaAndPrefix(File.ReadAllText("Schema.sql")));
            return database;
        }

        /// <summary>
        /// Runs the setup class on these tables, as the framework does.
        /// </summary>
        public T Setup<T>(EnvironmentProperties environment, Action<T> configure = null) where T : SingleDatabaseAccessSetup, IEnvironmentLevelSetup, new()
        {
            var setup = new T { ConnectionName = ConnectionName, Schema = Schema, Prefix = Prefix };
            configure?.Invoke(setup);
            setup.Setup(environment);
            return setup;
        }

        /// <summary>
        /// Polls until the condition holds, for at most fifteen seconds.
        /// </summary>
        public static async Task WaitUntilAsync(Func<Task<bool>> condition)
        {
            for (var waited = TimeSpan.Zero; !await condition(); waited += TimeSpan.FromMilliseconds(100))
            {
                Assert.True(waited < TimeSpan.FromSeconds(15), "waited too long");
                await Task.Delay(100);
            }
        }

        public async Task<List<object[]>> RowsAsync(string sql)
        {
            var rows = new List<object[]>();
            (await Access.ExecuteReaderAsync(Access.ReplaceSchemaAndPrefix(sql))).ForEachRecord(record =>
            {
                var row = new object[record.FieldCount];
                record.GetValues(row);
                rows.Add(row);
            });
            return rows;
        }
    }
}
