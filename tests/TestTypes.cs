/*
 * Test message types: a command that upper-cases its text, its result, an update message and an
 * event carrying text.
 */
using System;
using System.Threading.Tasks;
using EvreTo.CommandResults;
using EvreTo.Extensibility;

namespace EvreTo.NpgsqlDbProviders.Tests
{
    /// <summary>
    /// Succeeds with its text in capitals, and throws when its text is "fail".
    /// </summary>
    public class TextCommand : CommandBase
    {
        public string Text { get; set; }

        public override Task<CommandExecutionResult> ExecuteAsync(EnvironmentProperties environment)
        {
            // The text "fail" makes the command throw, giving tests a failing command.
            if (Text == "fail")
            {
                throw new InvalidOperationException("no text to run");
            }
            // Text "hello" yields a TextResult with "HELLO"; the invariant culture gives the same
            // result on every machine.
            return Task.FromResult<CommandExecutionResult>(new TextResult { Text = Text.ToUpperInvariant() });
        }
    }

    public class TextResult : CommandExecutionResult
    {
        public string Text { get; set; }
    }

    public class NameChanged : UpdateMessage
    {
        public string Name { get; set; }
    }

    public class Greeted : EventBase
    {
        public string Text { get; set; }
    }
}
