/*
 * Adds an EventPublisher writing through a NpgsqlDataAccess built from the named connection
 * string, Schema and Prefix; it goes through RegisterEventPublisher rather than being assigned.
 */
using NpgsqlCommon;
using EvreTo.Bootstrap;

namespace EvreTo.NpgsqlDbProviders.EnvironmentSetup
{
    public class EventPublisherSetup : SingleDatabaseAccessSetup, IEnvironmentLevelSetup
    {
        public void Setup(EnvironmentProperties environment)
        {
            environment.RegisterEventPublisher(new EventPublisher(new NpgsqlDataAccess(Coordinator.ConfigurationManager.GetConnectionString(this.ConnectionName), this.Schema, this.Prefix)));
        }
    }
}
