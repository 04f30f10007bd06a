/*
 * Checks domain storage, the per-type identity sequences, and that setups touch only the tables of
 * their own schema and prefix. The helpers build updates for record 42 of "person" in context
 * "main", and constraints that either belong to that record or, given a null id, to no record.
 * Each test reads back what it wrote through the same providers or through RowsAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EvreTo.NpgsqlDbProviders.EnvironmentSetup;
using Npgsql;
using Xunit;

namespace EvreTo.NpgsqlDbProviders.Tests
{
    public class DomainTests
    {
        private static NameChanged Update(long eventId, int ordinal, string name)
        {
            return new NameChanged { EventId = eventId, CommandId = 1, DomainId = 42, DomainName = "person", ContextKey = "main", DomainUpdateOrdinal = ordinal, EnvironmentName = "domain", Name = name };
        }

        /// <summary>
        /// With a null domain id, DomainName and ContextKey are left null too, giving a constraint
        /// that no record holds.
        /// </summary>
        private static UniqueConstraint Constraint(string value, long? domainId)
        {
            return new UniqueConstraint { CommandId = 1, DomainId = domainId, DomainName = domainId == null ? null : "person", ContextKey = domainId == null ? null : "main", EnvironmentName = "domain", UniqueValue = value };
        }

        [Fact]
        public async Task DomainStorageKeepsATransactionWholeOrNotAtAll()
        {
            var database = await TestDatabase.CreateAsync();
            var environment = new EnvironmentProperties("domain");
            database.Setup<DomainStorageSetup>(environment);
            var storage = environment.DomainStorage;

            await storage.CommitActionsInSingleTransactionAsync(
                transaction => storage.CommitNewUniqueConstraintsAsync(transaction, new[] { Constraint("ann", 42), Constraint("free", null) }),
                transaction => storage.CommitNewUpdatesAsync(transaction, new[] { Update(2, 2, "Anna"), Update(1, 1, "Ann") }));
            await Assert.ThrowsAsync<PostgresException>(() => storage.CommitActionsInSingleTransactionAsync(
                transaction => storage.CommitNewUpdatesAsync(transaction, new[] { Update(3, 3, "Annie") }),
                transaction => storage.CommitNewUniqueConstraintsAsync(transaction, new[] { Constraint("annie", 42), Constraint("ann", 42) })));

            var updates = await storage.GetUpdatesForDomainAsync("person", 42, "main");
            Assert.Equal(new[] { "Ann", "Anna" }, updates.Select(update => Assert.IsType<NameChanged>(update).Name));
            Assert.Equal(new long[] { 1, 2 }, updates.Select(update => update.EventId));
            Assert.Empty(await storage.GetUpdatesForDomainAsync("person", 43, "main"));

            var held = await storage.GetUniqueConstraintAsync("domain", "ann");
            Assert.Equal((42L, "person", "main"), (held.DomainId, held.DomainName, held.ContextKey));
            var free = await storage.GetUniqueConstraintAsync("domain", "free");
            Assert.Equal((1L, null, null, null), (free.CommandId, free.DomainId, free.DomainName, free.ContextKey));
            Assert.Null(await storage.GetUniqueConstraintAsync("domain", "annie"));
        }

        [Fact]
        public async Task DomainIdsComeFromEachDomainTypesOwnSequence()
        {
            var database = await TestDatabase.CreateAsync();
            await database.Access.ExecuteNonQueryAsync(database.Access.ReplaceSchemaAndPrefix("create sequence {PREFIX}id_order start 100; create sequence \"{PREFIX}id_client's\" start 500"));
            var environment = new EnvironmentProperties("ids");
            database.Setup<NpgIdentityProviderSetup>(environment, setup => setup.IdentitySequenceName = "id_");

            Assert.Equal(100, await environment.GenerateUniqueIdAsync("order"));
            Assert.Equal(500, await environment.GenerateUniqueIdAsync("client's"));
            Assert.Equal(101, await environment.GenerateUniqueIdAsync("order"));
        }

        [Fact]
        public async Task SetupsWorkOnTheTablesOfTheirSchemaAndPrefix()
        {
            var inSchema = await TestDatabase.CreateAsync("s" + Guid.NewGuid().ToString("N").Substring(0, 12));
            var plain = await TestDatabase.CreateAsync(null, inSchema.Prefix);
            var environment = new EnvironmentProperties("schema");
            inSchema.Setup<CommandLoggerSetup>(environment);
            inSchema.Setup<CommandQueueSetup>(environment);

            long id = await environment.CommandLogger.GenerateUniqueIdAsync();
            await environment.CommandQueue.QueueAsync(new TextCommand { CommandId = id, EnvironmentName = "schema", Text = "x" });

            Assert.Single(await inSchema.RowsAsync("select 1 from {SCHEMA}{PREFIX}commands_pending"));
            Assert.Empty(await plain.RowsAsync("select 1 from {SCHEMA}{PREFIX}commands_pending"));
            Assert.Equal(false, Assert.Single(await plain.RowsAsync("select is_called from {SCHEMA}{PREFIX}command_id_seq"))[0]);
        }
    }
}
