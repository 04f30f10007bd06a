/*
 * Checks the PostgreSQL event providers against fresh test tables: the logger stores events with
 * ids from its sequence, the publisher writes published events, and the subscriber hands stored
 * events to handlers and records how far it got. Each test runs a setup class on an
 * EnvironmentProperties, acts through it, then reads rows back.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using EvreTo.NpgsqlDbProviders.EnvironmentSetup;
using Xunit;

namespace EvreTo.NpgsqlDbProviders.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, which the subscriber test needs because
    /// ending the application stops every poller in the process.
    /// </summary>
    [Collection(TestDatabase.PollerCollection)]
    public class EventTests
    {
        [Fact]
        public async Task EventLogWritesEachEventWithIdsFromItsSequence()
        {
            var database = await TestDatabase.CreateAsync();
            var environment = new EnvironmentProperties("log");
            database.Setup<EventLoggerSetup>(environment);

            long first = await environment.EventLogger.GenerateUniqueIdAsync();
            // Two calls in a row return consecutive ids, so if the first is 40 the second must be
            // 41.
            Assert.Equal(first + 1, await environment.EventLogger.GenerateUniqueIdAsync());
            await environment.EventLogger.LogEventAsync(new Greeted { EventId = first, CommandId = 9, Ordinal = 2, EnvironmentName = "log", Text = "hello" });

            // event_details is JSON, so ->> reads its Text property as text; event_name holds a
            // type name that Type.GetType resolves back to Greeted.
            var row = Assert.Single(await database.RowsAsync("select event_id, event_name, event_details->>'Text', command_id, ordinal, environment_name from {SCHEMA}{PREFIX}logs_event"));
            Assert.Equal(typeof(Greeted), Type.GetType((string)row[1]));
            Assert.Equal("hello", row[2]);
            // command_id is expected back as a long and ordinal as an int.
            Assert.Equal(new object[] { first, 9L, 2, "log" }, new[] { row[0], row[3], row[4], row[5] });
        }

        [Fact]
        public async Task PublishedEventsStandInPublishedEvents()
        {
            var database = await TestDatabase.CreateAsync();
            var environment = new EnvironmentProperties("publish");
            database.Setup<EventPublisherSetup>(environment);

            await environment.PublishEventAsync(new Greeted { EventId = 4, CommandId = 9, Ordinal = 1, EnvironmentName = "publish", Text = "hello" });

            var row = Assert.Single(await database.RowsAsync("select event_id, event_name, event_details->>'Text', environment_name from {SCHEMA}{PREFIX}published_events"));
            Assert.Equal(4L, row[0]);
            Assert.Equal(typeof(Greeted), Type.GetType((string)row[1]));
            Assert.Equal("hello", row[2]);
            Assert.Equal("publish", row[3]);
        }

        [Fact]
        public async Task SubscriberHandsOnEachNewerEventOnceAndResumesAfterTheLast()
        {
            var database = await TestDatabase.CreateAsync();
            var environment = new EnvironmentProperties("subscribe-" + database.Prefix);
            database.Setup<EventPublisherSetup>(environment);
            var handled = new ConcurrentQueue<Greeted>();
            // This handler always throws, yet every event is still expected at the second handler.
            environment.RegisterEventHandler(typeof(Greeted), @event => throw new InvalidOperationException("handler fails"));
            environment.RegisterEventHandler(typeof(Greeted), @event =>
            {
                handled.Enqueue((Greeted)@event);
                return Task.CompletedTask;
            });
            await environment.PublishEventAsync(new Greeted { EventId = 1, EnvironmentName = environment.Name, Text = "first" });
            // Copies each existing row, here only the first event, as id 0 with JSON null details;
            // the final checks show it never reaches the handler.
            await database.Access.ExecuteNonQueryAsync(database.Access.ReplaceSchemaAndPrefix("insert into {SCHEMA}{PREFIX}published_events (event_id, event_name, event_details, environment_name) select 0, event_name, 'null', environment_name from {SCHEMA}{PREFIX}published_events"));
            await environment.PublishEventAsync(new Greeted { EventId = 2, EnvironmentName = environment.Name, Text = "second" });
            // The two events become 101 and 102 and the copy 100; the handled events later carry
            // these ids.
            await database.Access.ExecuteNonQueryAsync(database.Access.ReplaceSchemaAndPrefix("update {SCHEMA}{PREFIX}published_events set event_id = event_id + 100"));

            database.Setup<EventSubscriberSetup>(environment);
            await TestDatabase.WaitUntilAsync(() => Task.FromResult(handled.Count >= 2));
            ApplicationEnvironment.EndApplication();
            await environment.PublishEventAsync(new Greeted { EventId = 3, EnvironmentName = environment.Name, Text = "third" });

            // Three rows existed before the subscriber started, so a resume point of 3 records the
            // last of them for this instance and environment.
            Assert.Equal(new object[] { Coordinator.Execution.InstanceId, environment.Name, 3L }, Assert.Single(await database.RowsAsync("select instance_id, environment_name, event_seq_id from {SCHEMA}{PREFIX}last_handled_event")));
            database.Setup<EventSubscriberSetup>(environment);
            // The restarted subscriber must hand on only the third event.
            await TestDatabase.WaitUntilAsync(() => Task.FromResult(handled.Count >= 3));
            ApplicationEnvironment.EndApplication();
            // Gives any repeated delivery time to appear in handled before the final checks.
            await Task.Delay(1500);

            Assert.Equal(new[] { "first", "second", "third" }, handled.Select(@event => @event.Text));
            // The third event was published after the update, so it keeps id 3.
            Assert.Equal(new long[] { 101, 102, 3 }, handled.Select(@event => @event.EventId));
        }
    }
}
