/*
 * Creates an EventSubscriber that polls the configured Postgres database and dispatches events to
 * this environment's handlers, starting its polling loop unless AutoStart is false.
 */
using NpgsqlCommon;
using EvreTo.Bootstrap;

namespace EvreTo.NpgsqlDbProviders.EnvironmentSetup
{
    public class EventSubscriberSetup : SingleDatabaseAccessSetup, IEnvironmentLevelSetup
    {
        public void Setup(EnvironmentProperties environment)
        {
            var eventProcessor = new EventSubscriber(environment, new NpgsqlDataAccess(Coordinator.ConfigurationManager.GetConnectionString(this.ConnectionName), this.Schema, this.Prefix));
            if (this.AutoStart)
            {
                eventProcessor.Start();
            }
        }

        public bool AutoStart { get; set; } = true;
    }
}
