/*
 * Starts background processing of queued commands for this environment: a CommandQueueSubscriber
 * over the configured Postgres database is wrapped in a QueueProcessor tagged with the environment
 * name.
 */
using NpgsqlCommon;
using EvreTo.Bootstrap;
using EvreTo.Extensibility;

namespace EvreTo.NpgsqlDbProviders.EnvironmentSetup
{
    public class CommandQueueSubscriberSetup : SingleDatabaseAccessSetup, IEnvironmentLevelSetup
    {
        public void Setup(EnvironmentProperties environment)
        {
            var commandQueueProcessor = new QueueProcessor(new CommandQueueSubscriber(new NpgsqlDataAccess(Coordinator.ConfigurationManager.GetConnectionString(this.ConnectionName), Schema, Prefix)), environment.Name);
            if (this.AutoStart)
            {
                commandQueueProcessor.Start();
            }
        }


        /// <summary>
        /// Set to false to build the processor without starting it.
        /// </summary>
        public bool AutoStart { get; set; } = true;
    }
}
