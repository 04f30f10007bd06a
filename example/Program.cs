// The framework's part, done here by hand: one environment filled through all nine setup classes,
// a command posted for each name given on the command line, and what comes back printed.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvreTo.Bootstrap;
using EvreTo.CommandResults;
using EvreTo.Extensibility;
using EvreTo.NpgsqlDbProviders.EnvironmentSetup;
using NpgsqlCommon;

namespace EvreTo.NpgsqlDbProviders.Example
{
    /// <summary>
    /// The update event each NamePersonCommand produces; the handler registered in Main casts
    /// incoming events to it and prints its Name.
    /// </summary>
    public class PersonNamed : UpdateMessage
    {
        public string Name { get; set; }
    }

    public class PersonResult : CommandExecutionResult
    {
        public long DomainId { get; set; }
    }

    /// <summary>
    /// Starts a person record under a name that no other record of the environment holds.
    /// </summary>
    public class NamePersonCommand : CommandBase
    {
        public string Name { get; set; }

        /// <summary>
        /// Takes a fresh record id for the "person" type, then stores the record's first update and
        /// a constraint on its Name in one transaction. DomainTests shows that a duplicate unique
        /// value makes that transaction throw and keeps neither part. The event is logged and
        /// published only after the commit returns. If anything here throws, QueueProcessor files a
        /// CommandExecutionErrorResult carrying the exception's message instead of a PersonResult.
        /// </summary>
        public override async Task<CommandExecutionResult> ExecuteAsync(EnvironmentProperties environment)
        {
            long domainId = await environment.GenerateUniqueIdAsync(Program.DomainType);
            // Ordinal 1 because this is the command's only event; DomainUpdateOrdinal 1 because it
            // is the new record's first update.
            var update = new PersonNamed { EventId = await environment.EventLogger.GenerateUniqueIdAsync(), CommandId = CommandId, Ordinal = 1, EnvironmentName = EnvironmentName, DomainId = domainId, DomainName = Program.DomainType, ContextKey = Program.ContextKey, DomainUpdateOrdinal = 1, Name = Name };
            var constraint = new UniqueConstraint { CommandId = CommandId, DomainId = domainId, DomainName = Program.DomainType, ContextKey = Program.ContextKey, EnvironmentName = EnvironmentName, UniqueValue = Name };
            var storage = environment.DomainStorage;
            await storage.CommitActionsInSingleTransactionAsync(
                transaction => storage.CommitNewUpdatesAsync(transaction, new[] { update }),
                transaction => storage.CommitNewUniqueConstraintsAsync(transaction, new[] { constraint }));
            await environment.EventLogger.LogEventAsync(update);
            await environment.PublishEventAsync(update);
            return new PersonResult { DomainId = domainId };
        }
    }

    public static class Program
    {
        public const string ConnectionName = "evreto";
        public const string DomainType = "person";
        public const string ContextKey = "example";

        /// <summary>
        /// Each command-line argument becomes one command. The commands run one at a time, because
        /// each is awaited until it leaves the queue.
        /// </summary>
        public static async Task<int> Main(string[] names)
        {
            var environment = new EnvironmentProperties("example");
            int printed = 0;
            // Registered before the setups start the subscribers, so a handler is in place when
            // the first PersonNamed arrives. GetEventHandlers matches the exact type only. printed
            // counts the events this handler has written out.
            environment.RegisterEventHandler(typeof(PersonNamed), @event =>
            {
                var named = (PersonNamed)@event;
                Console.WriteLine($"event {named.EventId}: record {named.DomainId} named {named.Name}");
                Interlocked.Increment(ref printed);
                return Task.CompletedTask;
            });
            // The identity provider reads the sequence named by IdentitySequenceName plus the
            // domain type: "id_" + "person" gives id_person. It is created without schema or
            // prefix, since none of the setups below sets them.
            await new NpgsqlDataAccess(Coordinator.ConfigurationManager.GetConnectionString(ConnectionName), null, null).ExecuteNonQueryAsync("create sequence if not exists id_" + DomainType);
            var setups = new SingleDatabaseAccessSetup[]
            {
                new CommandLoggerSetup(), new CommandQueueSetup(), new WaitableCommandQueueSetup(), new DomainStorageSetup(),
                new EventLoggerSetup(), new EventPublisherSetup(), new NpgIdentityProviderSetup { IdentitySequenceName = "id_" },
                new CommandQueueSubscriberSetup { AutoStart = true }, new EventSubscriberSetup { AutoStart = true },
            };
            // Every setup gets the same connection name. The cast is needed because
            // SingleDatabaseAccessSetup does not itself declare Setup.
            foreach (var setup in setups)
            {
                setup.ConnectionName = ConnectionName;
                ((IEnvironmentLevelSetup)setup).Setup(environment);
            }
            // The command loop looks the environment up by this name for each command it runs.
            ApplicationEnvironment.Environments[environment.Name] = environment;

            var records = new List<long>();
            foreach (var name in names)
            {
                // The command is posted to the log before it is queued, so the log already holds
                // it when the loop files its outcome.
                var command = new NamePersonCommand { CommandId = await environment.CommandLogger.GenerateUniqueIdAsync(), EnvironmentName = environment.Name, PostedOn = DateTime.UtcNow, Name = name };
                await environment.CommandLogger.NewCommandPostedAsync(command);
                await environment.WaitableCommandQueue.QueueAsync(command);
                // QueueProcessor removes a command from the queue only after filing its outcome in
                // the command logger. Once the command is no longer pending, its result can be
                // read.
                while (await environment.WaitableCommandQueue.IsCommandPendingAsync(command.CommandId))
                {
                    await Task.Delay(100);
                }
                var result = await environment.CommandLogger.GetExecutionResultAsync(command.CommandId);
                if (result is PersonResult person)
                {
                    records.Add(person.DomainId);
                    Console.WriteLine($"command {command.CommandId} ({name}): record {person.DomainId}");
                }
                else
                {
                    Console.WriteLine($"command {command.CommandId} ({name}): error: {((CommandExecutionErrorResult)result).Message}");
                }
            }

            // Events reach the handler apart from the command loop, so this polls until one event
            // has been printed per successful command. Failed commands publish nothing and are not
            // counted.
            while (Volatile.Read(ref printed) < records.Count)
            {
                await Task.Delay(100);
            }
            foreach (long domainId in records)
            {
                // Updates come back as their stored concrete type, as DomainTests shows, so the
                // PersonNamed cast holds for this record.
                foreach (PersonNamed update in await environment.DomainStorage.GetUpdatesForDomainAsync(DomainType, domainId, ContextKey))
                {
                    Console.WriteLine($"record {domainId}, update {update.DomainUpdateOrdinal}: named {update.Name}");
                }
            }
            // Raises ApplicationEnding, which sets each QueueProcessor's stopped flag so its loop
            // ends.
            ApplicationEnvironment.EndApplication();
            return 0;
        }
    }
}
