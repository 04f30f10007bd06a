using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EvreTo.NpgsqlDbProviders.EnvironmentSetup;
using Xunit;

namespace EvreTo.NpgsqlDbProviders.Tests
{
    public class CommandQueueTests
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

            var rows = await database.RowsAsync("select command_id, command_name, command_details::text, environment_name from {SCHEMA}{PREFIX}commands_pending order by command_seq_id");
            Assert.Equal(2, raised);
            Assert.Equal(new object[] { 7L, 3L }, rows.Select(row => row[0]));
            Assert.All(rows, row => Assert.Equal(typeof(TextCommand), Type.GetType((string)row[1])));
            Assert.Equal(new[] { "first", "second" }, rows.Select(row => JsonDocument.Parse((string)row[2]).RootElement.GetProperty("Text").GetString()));
            Assert.All(rows, row => Assert.Equal("queue", row[3]));
        }
    }
}
