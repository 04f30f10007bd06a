// Stand-in for the EvreTo command and event framework, which can't be had here: the types that
// src/ uses, and the framework's part that runs them (the environments, their event handlers and
// publishers, and the command loop).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Coordinator;
using EvreTo.CommandResults;
using EvreTo.Extensibility;

namespace EvreTo.Bootstrap
{
    /// <summary>
    /// The framework calls each setup class to wire its provider into an environment.
    /// </summary>
    public interface IEnvironmentLevelSetup
    {
        void Setup(EnvironmentProperties environment);
    }
}

namespace EvreTo.CommandResults
{
    public class CommandExecutionResult
    {
    }

    /// <summary>
    /// The outcome of a command that threw.
    /// </summary>
    public class CommandExecutionErrorResult : CommandExecutionResult
    {
        public string Message { get; set; }
    }
}

namespace EvreTo.Extensibility
{
    public interface ICommandQueue
    {
        event Action CommandQueued;
        Task QueueAsync(CommandBase command);
    }

    public interface IWaitableCommandQueue : ICommandQueue
    {
        Task<bool> IsCommandPendingAsync(long commandId);
    }

    public interface ICommandQueueSubscriber
    {
        Task ErrorDuringExecutionAsync(CommandBase command, CommandExecutionErrorResult error);
        Task ExecutedSuccessfullyAsync(CommandBase command, CommandExecutionResult result);
        Task<CommandBase> GetFirstPendingCommandAsync();
        Task RemoveCommandFromQueueAsync(long commandId);
    }

    public interface ICommandLogger
    {
        Task ErrorDuringExecutionAsync(long commandId, CommandExecutionErrorResult result);
        Task ExecutedSuccessfullyAsync(long commandId, CommandExecutionResult result);
        Task<long> GenerateUniqueIdAsync();
        Task<CommandExecutionResult> GetExecutionResultAsync(long commandId);
        Task NewCommandPostedAsync(CommandBase command);
        Task ReplaceCommandAsync(CommandBase command);
    }

    public interface IDomainStorage
    {
        Task CommitActionsInSingleTransactionAsync(params Func<IDisposable, Task>[] actions);
        Task CommitNewUniqueConstraintsAsync(IDisposable transaction, IEnumerable<UniqueConstraint> constraints);
        Task CommitNewUpdatesAsync(IDisposable transaction, IEnumerable<UpdateMessage> updates);
        Task<List<UpdateMessage>> GetUpdatesForDomainAsync(string domainName, long domainId, string contextKey);
        Task<UniqueConstraint> GetUniqueConstraintAsync(string environmentName, string uniqueValue);
    }

    public interface IEventLogger
    {
        Task<long> GenerateUniqueIdAsync();
        Task LogEventAsync(EventBase eventToLog);
    }

    public interface IEventPublisher
    {
        Task PublishEventAsync(EventBase eventToPublish);
    }

    /// <summary>
    /// A command runs itself in the environment it was queued for.
    /// </summary>
    public abstract class CommandBase
    {
        public long CommandId { get; set; }
        public string EnvironmentName { get; set; }
        public DateTime PostedOn { get; set; }

        public abstract Task<CommandExecutionResult> ExecuteAsync(EnvironmentProperties environment);
    }

    /// <summary>
    /// An event that changes one domain record.
    /// </summary>
    public class UpdateMessage : EventBase
    {
        public long DomainId { get; set; }
        public string DomainName { get; set; }
        public string ContextKey { get; set; }
        public int DomainUpdateOrdinal { get; set; }
        public long PreviousEventId { get; set; }
    }
}

namespace EvreTo
{
    public class EventBase
    {
        public long EventId { get; set; }
        public long CommandId { get; set; }
        public int Ordinal { get; set; }
        public string EnvironmentName { get; set; }
    }

    /// <summary>
    /// A value held once per environment, and the record that holds it.
    /// </summary>
    public class UniqueConstraint
    {
        public long CommandId { get; set; }
        public long? DomainId { get; set; }
        public string DomainName { get; set; }
        public string ContextKey { get; set; }
        public string EnvironmentName { get; set; }
        public string UniqueValue { get; set; }
    }

    public static class InstanceIdBasedIdGenerator
    {
        private static int counter;

        /// <summary>
        /// The instance id's hash in the high half and a counter in the low half, so ids are
        /// distinct within the process.
        /// </summary>
        public static long GetUniqueId()
        {
            return ((long)Execution.InstanceId.GetHashCode() << 32) | (uint)Interlocked.Increment(ref counter);
        }
    }

    /// <summary>
    /// One environment of the framework: the providers its setup classes fill in, its event
    /// publishers and the event handlers the host registers.
    /// </summary>
    public class EnvironmentProperties
    {
        private readonly List<IEventPublisher> eventPublishers = new List<IEventPublisher>();
        private readonly ConcurrentDictionary<Type, List<Func<EventBase, Task>>> eventHandlers = new ConcurrentDictionary<Type, List<Func<EventBase, Task>>>();

        public EnvironmentProperties(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public ICommandLogger CommandLogger { get; set; }
        public ICommandQueue CommandQueue { get; set; }
        public IWaitableCommandQueue WaitableCommandQueue { get; set; }
        public IDomainStorage DomainStorage { get; set; }
        public IEventLogger EventLogger { get; set; }

        /// <summary>
        /// Gives a new id for a record of the domain type named.
        /// </summary>
        public Func<string, Task<long>> GenerateUniqueIdAsync { get; set; }

        public void RegisterEventPublisher(IEventPublisher publisher)
        {
            eventPublishers.Add(publisher);
        }

        /// <summary>
        /// Hands the event to every registered publisher.
        /// </summary>
        public async Task PublishEventAsync(EventBase @event)
        {
            foreach (var publisher in eventPublishers)
            {
                await publisher.PublishEventAsync(@event);
            }
        }

        public void RegisterEventHandler(Type eventType, Func<EventBase, Task> handler)
        {
            eventHandlers.GetOrAdd(eventType, type => new List<Func<EventBase, Task>>()).Add(handler);
        }

        /// <summary>
        /// The handlers registered for exactly this type, or null.
        /// </summary>
        public List<Func<EventBase, Task>> GetEventHandlers(Type eventType)
        {
            return eventHandlers.TryGetValue(eventType, out var handlers) ? handlers : null;
        }
    }

    public static class ApplicationEnvironment
    {
        public static event EventHandler ApplicationEnding;

        /// <summary>
        /// The environments by name; the host adds each one.
        /// </summary>
        public static ConcurrentDictionary<string, EnvironmentProperties> Environments { get; } = new ConcurrentDictionary<string, EnvironmentProperties>();

        public static void EndApplication()
        {
            ApplicationEnding?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The framework's command loop for one environment: runs the first pending command, files its
    /// outcome in the subscriber and the environment's command logger, then takes it off the
    /// queue; on its own thread until the application ends.
    /// </summary>
    public class QueueProcessor
    {
        private readonly ICommandQueueSubscriber subscriber;
        private readonly string environmentName;
        private readonly TimeSpan waitSpan = TimeSpan.FromMilliseconds(200);
        private volatile bool stopped;

        public QueueProcessor(ICommandQueueSubscriber subscriber, string environmentName)
        {
            this.subscriber = subscriber;
            this.environmentName = environmentName;
        }

        public void Start()
        {
            ApplicationEnvironment.ApplicationEnding += (sender, e) => stopped = true;
            new Thread(() => RunAsync().Wait()) { IsBackground = true }.Start();
        }

        private async Task RunAsync()
        {
            while (!stopped)
            {
                try
                {
                    CommandBase command = await subscriber.GetFirstPendingCommandAsync();
                    if (command == null)
                    {
                        await Task.Delay(waitSpan);
                        continue;
                    }
                    await ExecuteAsync(command, ApplicationEnvironment.Environments[environmentName]);
                    await subscriber.RemoveCommandFromQueueAsync(command.CommandId);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    await Task.Delay(waitSpan);
                }
            }
        }

        private async Task ExecuteAsync(CommandBase command, EnvironmentProperties environment)
        {
            CommandExecutionResult result;
            try
            {
                result = await command.ExecuteAsync(environment);
            }
            catch (Exception e)
            {
                var error = new CommandExecutionErrorResult { Message = e.Message };
                await subscriber.ErrorDuringExecutionAsync(command, error);
                if (environment.CommandLogger != null)
                {
                    await environment.CommandLogger.ErrorDuringExecutionAsync(command.CommandId, error);
                }
                return;
            }
            await subscriber.ExecutedSuccessfullyAsync(command, result);
            if (environment.CommandLogger != null)
            {
                await environment.CommandLogger.ExecutedSuccessfullyAsync(command.CommandId, result);
            }
        }
    }
}
