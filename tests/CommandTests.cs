/*
 * Checks the command-side providers against a new database per test: the pending queue, the
 * waitable queue's pending check, the QueueProcessor run through the subscriber, and the command
 * log. Each test fills an EnvironmentProperties through one or more setups, acts through the
 * environment's providers, then reads the tables back with RowsAsync. In those reads,
 * {SCHEMA}{PREFIX} resolves to the test database's own tables. Results are also read back through
 * the logger to check they keep their concrete type.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EvreTo.CommandResults;
using EvreTo.NpgsqlDbProviders.EnvironmentSetup;
using Xunit;

namespace EvreTo.NpgsqlDbProviders.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, not in parallel.
    /// </summary>
    [Collection(TestDatabase.PollerCollection)]
    public class CommandTests
    {
        [Fact]
        public async Task QueuedCommandsStandInCommandsPendingInTheOrderQueued()
        {
            var database = await TestDatabase.CreateAsync();
            var environment = new EnvironmentProperties("queue");
            database.Setup<CommandQueueSetup>(environment);
            int raised = 0;
            environment.CommandQueue.CommandQueued += () => raised++;

            await environment.CommandQueue.QueueAsync(new TextCommand { CommandId = 7, EnvironmentName = "queue", Text = "first" });
            await environment.CommandQueue.QueueAsync(new TextCommand { CommandId = 3, EnvironmentName = "queue", Text = "second" });

            var rows = await database.RowsAsync("select command_id, command_name, command_details->>'Text', environment_name from {SCHEMA}{PREFIX}commands_pending order by command_seq_id");
            Assert.Equal(2, raised);
            Assert.Equal(new object[] { 7L, 3L }, rows.Select(row => row[0]));
            // command_name holds a type name that Type.GetType loads back, and command_details
            // holds the command as JSON.
            Assert.All(rows, row => Assert.Equal(typeof(TextCommand), Type.GetType((string)row[1])));
            Assert.Equal(new[] { "first", "second" }, rows.Select(row => row[2]));
            Assert.All(rows, row => Assert.Equal("queue", row[3]));
        }

        [Fact]
        public async Task WaitableQueueTellsWhetherACommandIsPending()
        {
            var database = await TestDatabase.CreateAsync();
            var environment = new EnvironmentProperties("wait");
            database.Setup<WaitableCommandQueueSetup>(environment);

            await environment.WaitableCommandQueue.QueueAsync(new TextCommand { CommandId = 5, EnvironmentName = "wait", Text = "x" });
            Assert.True(await environment.WaitableCommandQueue.IsCommandPendingAsync(5));
            await new CommandQueueSubscriber(database.Access).RemoveCommandFromQueueAsync(5);
            Assert.False(await environment.WaitableCommandQueue.IsCommandPendingAsync(5));
            Assert.False(await environment.WaitableCommandQueue.IsCommandPendingAsync(6));
        }

        [Fact]
        public async Task QueueProcessorFilesEachOutcomeOldestFirst()
        {
            var database = await TestDatabase.CreateAsync();
            // Environments is a process-wide static dictionary, so the database prefix keeps this
            // name from colliding with other tests' entries.
            var environment = new EnvironmentProperties("process-" + database.Prefix);
            database.Setup<CommandQueueSetup>(environment);
            database.Setup<CommandLoggerSetup>(environment);
            ApplicationEnvironment.Environments[environment.Name] = environment;
            // The failing command has the higher id but is queued first. Its Text "fail" makes it
            // throw "no text to run", as the error row below expects.
            var failing = new TextCommand { CommandId = 20, EnvironmentName = environment.Name, Text = "fail" };
            var succeeding = new TextCommand { CommandId = 10, EnvironmentName = environment.Name, Text = "ok" };
            foreach (var command in new[] { failing, succeeding })
            {
                await environment.CommandLogger.NewCommandPostedAsync(command);
                await environment.CommandQueue.QueueAsync(command);
            }

            // Both commands are already pending when the subscriber is set up. The wait polls
            // until commands_pending is empty, meaning both outcomes have been filed.
            database.Setup<CommandQueueSubscriberSetup>(environment);
            await TestDatabase.WaitUntilAsync(async () => (await database.RowsAsync("select 1 from {SCHEMA}{PREFIX}commands_pending")).Count == 0);

            var success = Assert.Single(await database.RowsAsync("select command_id, result_details->>'Text' from {SCHEMA}{PREFIX}commands_success"));
            Assert.Equal(10L, success[0]);
            Assert.Equal("OK", success[1]);
            var error = Assert.Single(await database.RowsAsync("select command_id, error_details->>'Message' from {SCHEMA}{PREFIX}commands_error"));
            Assert.Equal(20L, error[0]);
            Assert.Equal("no text to run", error[1]);
            // Ordered by finished_on, the log gives 20 then 10 with has_failed true, false. So the
            // older queued command ran first, despite its larger id.
            var logged = await database.RowsAsync("select command_id, has_failed from {SCHEMA}{PREFIX}logs_command where finished_execution order by finished_on");
            Assert.Equal(new object[] { 20L, 10L }, logged.Select(row => row[0]));
            Assert.Equal(new object[] { true, false }, logged.Select(row => row[1]));
            Assert.Equal("OK", ((TextResult)await environment.CommandLogger.GetExecutionResultAsync(10)).Text);
            Assert.Null(await new CommandQueueSubscriber(database.Access).GetFirstPendingCommandAsync());
        }

        [Fact]
        public async Task CommandLogKeepsEachCommandFromPostingToItsResult()
        {
            var database = await TestDatabase.CreateAsync();
            var environment = new EnvironmentProperties("log");
            database.Setup<CommandLoggerSetup>(environment);
            var logger = environment.CommandLogger;

            long first = await logger.GenerateUniqueIdAsync();
            long second = await logger.GenerateUniqueIdAsync();
            Assert.Equal(first + 1, second);

            await logger.NewCommandPostedAsync(new TextCommand { CommandId = first, EnvironmentName = "log", Text = "posted" });
            await logger.ReplaceCommandAsync(new TextCommand { CommandId = first, EnvironmentName = "other", Text = "replaced" });
            var row = Assert.Single(await database.RowsAsync("select command_name, command_details->>'Text', environment_name, finished_execution from {SCHEMA}{PREFIX}logs_command"));
            Assert.Equal(typeof(TextCommand), Type.GetType((string)row[0]));
            Assert.Equal("replaced", row[1]);
            Assert.Equal("log", row[2]);
            Assert.Equal(false, row[3]);
            Assert.Null(await logger.GetExecutionResultAsync(first));

            await logger.ExecutedSuccessfullyAsync(first, new TextResult { Text = "done" });
            Assert.Equal("done", Assert.IsType<TextResult>(await logger.GetExecutionResultAsync(first)).Text);

            await logger.NewCommandPostedAsync(new TextCommand { CommandId = second, EnvironmentName = "log", Text = "broken" });
            await logger.ErrorDuringExecutionAsync(second, new CommandExecutionErrorResult { Message = "broke" });
            Assert.Equal("broke", Assert.IsType<CommandExecutionErrorResult>(await logger.GetExecutionResultAsync(second)).Message);
            var finished = await database.RowsAsync("select has_failed from {SCHEMA}{PREFIX}logs_command where finished_execution order by command_id");
            // Ordered by command_id, first (success) then second (error) gives has_failed false,
            // true.
            Assert.Equal(new object[] { false, true }, finished.Select(r => r[0]));

            Assert.Null(await logger.GetExecutionResultAsync(second + 1));
        }

        [Fact]
        public async Task NullErrorResultStoresNulls()
        {
            var database = await TestDatabase.CreateAsync();
            var environment = new EnvironmentProperties("log");
            database.Setup<CommandLoggerSetup>(environment);

            await environment.CommandLogger.NewCommandPostedAsync(new TextCommand { CommandId = 1, EnvironmentName = "log", Text = "x" });
            await environment.CommandLogger.ErrorDuringExecutionAsync(1, null);

            var row = Assert.Single(await database.RowsAsync("select has_failed, execution_result, execution_result_type from {SCHEMA}{PREFIX}logs_command"));
            Assert.Equal(new object[] { true, DBNull.Value, DBNull.Value }, row);
        }
    }
}
